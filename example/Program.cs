// Runs the library as the editor does: initialises the program from a folder of sources, prints each unit's
// errors, compiles, prints each network, and simulates the function named on the command line.
// Usage: Example <folder> [function [argument ...]]   (arguments: 5 for an integer, 2.5 for a REAL)
// The folder holds functions/, function_blocks/, system_function_blocks/ and system_functions/, one *.st file a unit.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Example;
using STContext.Messages;

var folder = args.Length > 0 ? args[0] : "example/samples";
var host = new Host(Console.Out);

UserSourceDocument[] Read(string kind) => Directory.Exists(Path.Combine(folder, kind))
    ? Directory.GetFiles(Path.Combine(folder, kind), "*.st").Order()
        .Select(file => new UserSourceDocument(File.ReadAllText(file),
            new Guid(MD5.HashData(Encoding.UTF8.GetBytes(kind + "/" + Path.GetFileName(file)))).ToString(),
            Path.GetFileNameWithoutExtension(file)))
        .ToArray()
    : [];

host.Module.InitialiseBySources(Read("functions"), Read("function_blocks"), Read("system_function_blocks"), Read("system_functions"));
foreach (var unit in host.Units.LoadAll())
    foreach (var error in unit.Errors)
        Console.WriteLine($"{unit.Name}:{error.Line}:{error.Column}: {error.Message}");

var compiled = host.Module.CompileProgram();
foreach (var error in compiled.Errors)
    Console.WriteLine($"compilation: {error.Line}:{error.Column}: {error.Message}");
foreach (var network in compiled.CompiledNetworks)
    Console.WriteLine($"network {network.ProgramNetwork.Number} {host.Units.LoadBySourceFileId(network.SourceFile)?.Name}: " +
                      $"stack {network.StackSize}, bytes {Convert.ToHexString(network.Emit())}");

if (args.Length > 1)
{
    var function = host.Units.LoadAll().First(unit => unit.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
    var stack = new byte[4].Concat(args.Skip(2).SelectMany(value => value.Contains('.')
        ? BitConverter.GetBytes(float.Parse(value, CultureInfo.InvariantCulture))
        : BitConverter.GetBytes(uint.Parse(value, CultureInfo.InvariantCulture)))).ToArray();
    var response = host.SimulateFunctionService.Simulate(new SimulateFunctionRequest(function.SourceFileId, stack, 0, DateTime.Now));
    var result = response.Result.Take(4).ToArray();
    Console.WriteLine($"{function.Name}({string.Join(", ", args.Skip(2))}) = {BitConverter.ToUInt32(result)} " +
                      $"(as REAL {BitConverter.ToSingle(result).ToString(CultureInfo.InvariantCulture)})");
}
