// Issue 7: compilation and simulation give what the Structured Text computes (JOBS.md J8, J9, J10, J14),
// all through the example's wiring (Host).
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Simulation;
using Jalmenex.STLanguage.Example;
using Jalmenex.STLanguage.Infrastructure.Adapters;
using Jalmenex.STLanguage.Infrastructure.Adapters.Compilation;
using Jalmenex.STLanguage.Infrastructure.Details;
using Jalmenex.STLanguage.SourceModel;
using StParser.Types;
using STContext.Messages;
using Xunit;

namespace Jalmenex.STLanguage.Tests;

/// <summary>
/// Each test builds its own Host, adds Structured Text units as source strings and then compiles or
/// simulates through the Host's services, so no units or compiled networks carry over from one test
/// to another.
/// </summary>
public class SimulationTests
{
    /// <summary>
    /// A fixed date-time goes into every simulate request together with the time value 1234, so the
    /// clock functions return the same numbers on every run.
    /// </summary>
    private static readonly DateTime Clock = new(2001, 1, 1, 0, 0, 5);

    // ---- helpers

    private static string Id(string name) =>
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant()))).ToString();

    /// <summary>
    /// The document id is Id of the unit's name, so a later Id("sq") finds this unit's network,
    /// template or simulation target; Id lowercases the name first, so differently cased names give
    /// the same id.
    /// </summary>
    private static UserSourceDocument Doc(string source)
    {
        // Takes the first word after FUNCTION or FUNCTION_BLOCK, e.g. "acc" from "FUNCTION_BLOCK
        // acc\nVAR_INPUT ...".
        var name = Regex.Match(source, @"FUNCTION(?:_BLOCK)?\s+(\w+)").Groups[1].Value;
        return new UserSourceDocument(source, Id(name), name);
    }

    /// <summary>Adds the units (function blocks start with FUNCTION_BLOCK) and checks that they have no errors.</summary>
    private static Host HostWith(params string[] sources)
    {
        var host = new Host();
        // Sources that begin with FUNCTION_BLOCK go in the second array and all others in the
        // first, so a function block source must start with that keyword and nothing before it.
        host.Module.AddUnitsBySources(
            sources.Where(s => !s.StartsWith("FUNCTION_BLOCK")).Select(Doc).ToArray(),
            sources.Where(s => s.StartsWith("FUNCTION_BLOCK")).Select(Doc).ToArray());
        // Setup fails here if any unit has errors, so the assertions that follow always run on a
        // program that compiled.
        Assert.Empty(host.Module.Errors);
        return host;
    }

    /// <summary>
    /// Each argument becomes one 4-byte slot in the machine's byte order: a float keeps its raw
    /// bits, a bool becomes 1 or 0, and anything else is converted to a uint. A double therefore
    /// goes through Convert.ToUInt32, not through the float branch.
    /// </summary>
    private static byte[] Slot(object value) => value switch
    {
        float f => BitConverter.GetBytes(f),
        bool b => BitConverter.GetBytes(b ? 1u : 0u),
        _ => BitConverter.GetBytes(Convert.ToUInt32(value)),
    };

    /// <summary>Simulates a function on the stack "result slots, then the arguments" and gives the result slots.</summary>
    private static uint[] Simulate(Host host, string function, int resultSlots, params object[] arguments)
    {
        // The result slots start as zeros and the argument slots follow them; sq(3) with one
        // result slot gives 8 bytes, four zero bytes and then 3.
        var stack = new byte[4 * resultSlots].Concat(arguments.SelectMany(Slot)).ToArray();
        // The 1234 is the time value that get_time reads in the simulated code, and Clock is what
        // get_date_time reads.
        var response = host.SimulateFunctionService.Simulate(new SimulateFunctionRequest(Id(function), stack, 1234, Clock));
        var bytes = response.Result.ToArray();
        // The returned bytes are read back as one uint per 4 bytes, so an 8-byte result gives two
        // values.
        return Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToUInt32(bytes, 4 * i)).ToArray();
    }

    /// <summary>Simulates the first of the sources, a function with a scalar result.</summary>
    private static uint Run(string[] sources, params object[] arguments) =>
        Simulate(HostWith(sources), Doc(sources[0]).Name, 1, arguments).Single();

    /// <summary>
    /// A shorthand for a single unit: the function is the unit itself, and it has one result slot.
    /// </summary>
    private static uint Run(string source, params object[] arguments) => Run([source], arguments);

    /// <summary>
    /// Reinterprets the bits as a float and does not convert the value, matching how Slot stores a
    /// float.
    /// </summary>
    private static float Real(uint bits) => BitConverter.UInt32BitsToSingle(bits);

    /// <summary>
    /// Only template variables and variables that hold a function block instance have an index; any
    /// other kind of variable throws, with its name in the message.
    /// </summary>
    private static int IndexOf(Domain.SyntaxTree.Variable variable) => variable switch
    {
        FunctionBlockTemplateVariable v => v.Index,
        VariableAsFunctionBlockInstance v => v.Index,
        _ => throw new ArgumentException(variable.Name),
    };

    /// <summary>Every variable of a function block instance, zero unless a value is given (by name, one uint an element).</summary>
    private static IEnumerable<SimulationVariable> Instance(Host host, string block, int instanceId, params (string Name, uint[] Value)[] values)
    {
        // Loads the template through the same Id that Doc gave the block, so the variables and
        // their indexes are the ones the simulator uses.
        var template = host.Units.LoadFunctionBlockBySourceFileId(Id(block));
        return template.GetAllGlobalVariables().Select(v =>
        {
            // When no given name matches, FirstOrDefault returns the default tuple, whose Value is
            // null, and the variable is then filled with zeros.
            var given = values.FirstOrDefault(item => item.Name == v.Name).Value;
            // An array variable takes one uint per element and a scalar takes one, so ("loc", [4,
            // 5, 6]) needs loc to have three elements.
            var length = v.Type is ArrayType array ? array.GetLength() : 1;
            var value = (given ?? new uint[length]).SelectMany(BitConverter.GetBytes).ToArray();
            // Every element takes 4 bytes, and the instance id tags the variable so that several
            // instances can be sent in one request.
            return new SimulationVariable(IndexOf(v), instanceId, value, 4, Id(block));
        });
    }

    /// <summary>
    /// Runs one cycle of the given instance and returns the variables as the service gives them
    /// back; the request names the block and the instance to run, and the other instances in the
    /// list serve as its nested state.
    /// </summary>
    private static IReadOnlyCollection<SimulationVariable> SimulateBlock(Host host, string block, int instanceId,
        IEnumerable<SimulationVariable> variables) =>
        host.SimulateFunctionBlockService.Simulate(
            new SimulateFunctionBlockRequest(Id(block), variables.ToArray(), 1234, Clock, instanceId)).Variables;

    /// <summary>The value of a returned variable, found by the name its block declares.</summary>
    private static uint[] Value(Host host, IEnumerable<SimulationVariable> variables, string block, int instanceId, string name)
    {
        // Finds the index through the block's template; Single throws when the name isn't
        // declared.
        var index = IndexOf(host.Units.LoadFunctionBlockBySourceFileId(Id(block)).GetAllGlobalVariables().Single(v => v.Name == name));
        // The match needs both the instance id and the index, because an outer and an inner
        // instance can both have a variable at the same index.
        var bytes = variables.Single(v => v.FunctionBlockId == instanceId && v.VariableIndex == index).Value;
        return Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToUInt32(bytes, 4 * i)).ToArray();
    }

    private static PCodeNetwork NetworkOf(IEnumerable<PCodeNetwork> networks, string unit) =>
        networks.Single(n => n.SourceFile == Id(unit));

    /// <summary>
    /// Three shared units: sos calls sq twice, and the block acc calls sq once per run.
    /// </summary>
    private const string Square = "FUNCTION sq : UDINT\nVAR_INPUT x : UDINT; END_VAR\nsq := x * x;\nEND_FUNCTION";
    private const string SumOfSquares = "FUNCTION sos : UDINT\nVAR_INPUT a, b : UDINT; END_VAR\nsos := sq(a) + sq(b);\nEND_FUNCTION";
    private const string Accumulator = "FUNCTION_BLOCK acc\nVAR_INPUT i : UDINT; END_VAR\nVAR_OUTPUT o : UDINT; END_VAR\no := o + sq(i);\nEND_FUNCTION_BLOCK";

    // ---- J8: compile the program

    [Fact]
    public void J8_CompileProgram_GivesOneNetworkPerUnitWithItsBytesStackSizeAndSourceLines()
    {
        var host = HostWith(Square, SumOfSquares, Accumulator);

        var result = host.Module.CompileProgram();

        Assert.Empty(result.Errors);
        // One network for each unit, the function block included.
        Assert.Equal(3, result.CompiledNetworks.Length);
        var square = NetworkOf(result.CompiledNetworks, "sq");
        // Enter 2, SGet 0, SGet 1, Mul, SPut 2, MultiDrop 1, Exit 1, RetFunc.
        Assert.Equal("02000680000011800100118022800200128001001580010007800480", Convert.ToHexString(square.Emit()));
        // A network needs its own deepest stack plus that of the deepest network it calls.
        Assert.Equal(5, square.StackSize);
        // By the rule above, sos needs 7 of its own on top of sq's 5, and acc needs 4 of its own.
        Assert.Equal(12, NetworkOf(result.CompiledNetworks, "sos").StackSize);
        Assert.Equal(9, NetworkOf(result.CompiledNetworks, "acc").StackSize);
        var code = host.ProgramBuilder.BuildProgram().ProgramCode;
        Assert.Equal(1, code.GetSourceLine(square.ProgramNetwork.Number, 0));
        Assert.Equal(3, code.GetSourceLine(square.ProgramNetwork.Number, 12));
    }

    [Fact]
    public void CompileProgram_ReadingAnArrayElementOfAnotherInstance_TakesNoExtraStack()
    {
        const string inner = "FUNCTION_BLOCK inner\nVAR_INPUT i : UDINT; END_VAR\nVAR_OUTPUT cp : ARRAY[1..3] OF UDINT; END_VAR\ncp[1] := i;\nEND_FUNCTION_BLOCK";
        // Each call builds a new Host, so the two stack sizes come from two separate compilations
        // that differ only in the body.
        int StackOfOuter(string body) => NetworkOf(HostWith(inner, "FUNCTION_BLOCK outer\nVAR_INPUT i : UDINT; END_VAR\nVAR_OUTPUT o : UDINT; END_VAR\n" +
            "VAR n : inner; END_VAR\n" + body + "\nEND_FUNCTION_BLOCK").Module.CompileProgram().CompiledNetworks, "outer").StackSize;

        // Three element reads take as much stack as one, so reads in sequence don't add to the
        // stack size.
        Assert.Equal(StackOfOuter("o := n.cp[1];"), StackOfOuter("o := n.cp[1];\no := n.cp[2];\no := n.cp[3];"));
    }

    [Fact]
    public void ProgramNetworkRepository_FindsANetworkWhateverTheCaseOfItsName()
    {
        var repository = new ProgramNetworkRepository();

        // The stored network and the looked-up one are separate instances, so the equality check
        // relies on ProgramNetwork comparing by value.
        repository.Store(new BusyProgramNetwork("Counter", new ProgramNetwork(4)));

        Assert.Equal(new ProgramNetwork(4), repository.GetByStatementName("Counter"));
    }

    [Fact]
    public void CompileProgram_LeavesOutAUnitWithErrorsAndTheUnitsThatCallIt()
    {
        // Built without HostWith, because that helper would fail on the unit with a type error.
        var host = new Host();
        host.Module.AddUnitsBySources([Doc(Square), Doc(SumOfSquares),
            Doc("FUNCTION bad : UDINT\nVAR_INPUT a : UDINT; END_VAR\nbad := a + TRUE;\nEND_FUNCTION"),
            Doc("FUNCTION usesbad : UDINT\nVAR_INPUT a : UDINT; END_VAR\nusesbad := bad(a) + sq(a);\nEND_FUNCTION")], [Doc(Accumulator)]);

        var result = host.Module.CompileProgram();

        Assert.Empty(result.Errors);
        // bad (UDINT plus TRUE) and usesbad, which calls it, drop out without putting errors in
        // the compile result; both lists are sorted, so the order of the networks doesn't matter.
        Assert.Equal(new[] { Id("acc"), Id("sos"), Id("sq") }.Order(), result.CompiledNetworks.Select(n => n.SourceFile).Order());
        // The units that were kept still run: 3*3 + 4*4 = 25.
        Assert.Equal(25u, Simulate(host, "sos", 1, 3u, 4u).Single());
    }

    [Fact]
    public void BuildProgram_ThrowsCompilationException_WhenAUnitOfTheProgramHasErrors()
    {
        var host = new Host();
        // System units are compiled with their callers whatever errors they have.
        host.Module.InitialiseBySources(
            [Doc("FUNCTION caller : UDINT\nVAR_INPUT a : UDINT; END_VAR\ncaller := sys(a);\nEND_FUNCTION")], [], [],
            [Doc("FUNCTION sys : UDINT\nVAR_INPUT x : UDINT; END_VAR\nsys := x * y;\nEND_FUNCTION")]);

        Assert.NotEmpty(host.Module.CompileProgram().Errors);
        // Building with true throws when the program has errors, instead of giving back a program.
        Assert.Throws<CompilationException>(() => host.ProgramBuilder.BuildProgram(true));
    }

    // ---- J9: simulate a function

    [Fact]
    public void J9_SimulateFunction_ReadsTheResultSlotThenTheArgumentsInDeclarationOrder()
    {
        var host = HostWith("FUNCTION f : UDINT\nVAR_INPUT a, b, c : UDINT; END_VAR\nf := a * 100 + b * 10 + c;\nEND_FUNCTION");

        // Slot 0 is the zero result and a, b and c follow in declaration order, so 1*100 + 2*10 +
        // 3 = 123.
        var response = host.SimulateFunctionService.Simulate(new SimulateFunctionRequest(Id("f"),
            new uint[] { 0, 1, 2, 3 }.SelectMany(BitConverter.GetBytes).ToArray(), 0, Clock));

        Assert.Equal(BitConverter.GetBytes(123u), response.Result);
    }

    /// <summary>
    /// b - a = 3 - 10 wraps to 2^32 - 7 = 4294967289. In the compound case / and MOD bind before -
    /// and run left to right: 26 - (10 / 3 MOD 2) = 26 - 1 = 25.
    /// </summary>
    [Theory]
    [InlineData("a + b", 10u, 3u, 13u)]
    [InlineData("a - b", 10u, 3u, 7u)]
    [InlineData("b - a", 10u, 3u, 4294967289u)]
    [InlineData("a * b", 10u, 3u, 30u)]
    [InlineData("a / b", 10u, 3u, 3u)]
    [InlineData("a MOD b", 10u, 3u, 1u)]
    [InlineData("a / b", 10u, 0u, 0u)]
    [InlineData("a MOD b", 10u, 0u, 0u)]
    [InlineData("(a + b) * 2 - a / b MOD 2", 10u, 3u, 25u)]
    [InlineData("-b + a", 10u, 3u, 7u)]
    public void UdintArithmetic_WrapsAndGivesZeroForDivisionByZero(string expression, uint a, uint b, uint expected)
    {
        Assert.Equal(expected, Run($"FUNCTION f : UDINT\nVAR_INPUT a, b : UDINT; END_VAR\nf := {expression};\nEND_FUNCTION", a, b));
    }

    /// <summary>
    /// All the expected values are exact in float, so exact equality holds; a / 0 gives 0, and 2.5
    /// ** 2 = 6.25.
    /// </summary>
    [Theory]
    [InlineData("a + b", 2.5f, 2f, 4.5f)]
    [InlineData("a - b", 2.5f, 2f, 0.5f)]
    [InlineData("a * b", 2.5f, 2f, 5f)]
    [InlineData("a / b", 2.5f, 2f, 1.25f)]
    [InlineData("a / b", 2.5f, 0f, 0f)]
    [InlineData("a ** b", 2.5f, 2f, 6.25f)]
    [InlineData("-a + 1", 2.5f, 2f, -1.5f)]
    [InlineData("a * 2 + 0.5", 2.5f, 2f, 5.5f)]
    public void RealArithmetic_WorksOnFloatBitsAndGivesZeroForDivisionByZero(string expression, float a, float b, float expected)
    {
        Assert.Equal(expected, Real(Run($"FUNCTION f : REAL\nVAR_INPUT a, b : REAL; END_VAR\nf := {expression};\nEND_FUNCTION", a, b)));
    }

    [Theory]
    [InlineData("UDINT", "a < b", 5, 7, true)]
    [InlineData("UDINT", "a > b", 5, 7, false)]
    [InlineData("UDINT", "a <= b", 7, 7, true)]
    [InlineData("UDINT", "a >= b", 5, 7, false)]
    [InlineData("UDINT", "a = b", 7, 7, true)]
    [InlineData("UDINT", "a <> b", 7, 7, false)]
    [InlineData("REAL", "a < b", 1.5, 2.5, true)]
    [InlineData("REAL", "a > b", 1.5, 2.5, false)]
    [InlineData("REAL", "a <= b", 2.5, 2.5, true)]
    [InlineData("REAL", "a >= b", 1.5, 2.5, false)]
    [InlineData("REAL", "a = b", 2.5, 2.5, true)]
    [InlineData("REAL", "a <> b", 1.5, 2.5, true)]
    public void Comparisons_GiveTrueOrFalse(string type, string expression, double a, double b, bool expected)
    {
        // REAL arguments must be cast to float, since a double passed to Slot would become a
        // rounded uint.
        object Argument(double value) => type == "REAL" ? (float)value : (uint)value;
        var source = $"FUNCTION f : BOOL\nVAR_INPUT a, b : {type}; END_VAR\nf := {expression};\nEND_FUNCTION";

        Assert.Equal(expected ? 1u : 0u, Run(source, Argument(a), Argument(b)));
    }

    [Theory]
    [InlineData("a AND b", true, false, false)]
    [InlineData("a AND b", true, true, true)]
    [InlineData("a OR b", false, true, true)]
    [InlineData("a OR b", false, false, false)]
    [InlineData("a XOR b", true, true, false)]
    [InlineData("a XOR b", true, false, true)]
    [InlineData("NOT a", true, false, false)]
    [InlineData("NOT a AND NOT b", false, false, true)]
    public void BooleanLogic(string expression, bool a, bool b, bool expected)
    {
        // Bools go in as 1 or 0 and BOOL results come back the same way; NOT binds tighter than
        // AND, so false, false gives TRUE.
        Assert.Equal(expected ? 1u : 0u, Run($"FUNCTION f : BOOL\nVAR_INPUT a, b : BOOL; END_VAR\nf := {expression};\nEND_FUNCTION", a, b));
    }

    /// <summary>
    /// The IF sets a base of 1 to 4 and the CASE adds 10, 20 or 30; a = 15 gives 2 from a &lt; 20,
    /// plus 20 from the 15 label, for 22.
    /// </summary>
    private const string Branches = "IF a < 10 THEN f := 1; ELSIF a < 20 THEN f := 2; ELSIF a = 20 THEN f := 3; ELSE f := 4; END_IF;\n" +
        "CASE a OF 1, 3: f := f + 10; 5..7, 15: f := f + 20; ELSE f := f + 30; END_CASE;";

    [Theory]
    [InlineData(3u, 11u)]
    [InlineData(6u, 21u)]
    [InlineData(15u, 22u)]
    [InlineData(20u, 33u)]
    [InlineData(8u, 31u)]
    [InlineData(25u, 34u)]
    public void IfElsifElseAndCaseWithRangesAndElse(uint a, uint expected)
    {
        Assert.Equal(expected, Run($"FUNCTION f : UDINT\nVAR_INPUT a : UDINT; END_VAR\n{Branches}\nEND_FUNCTION", a));
    }

    [Theory]
    [InlineData("FOR i := 1 TO n BY 2 DO f := f + i; END_FOR;", 25u)]
    [InlineData("FOR i := 1 TO n DO f := f + i; END_FOR;", 55u)]
    [InlineData("WHILE i < n DO i := i + 1; f := f + i; END_WHILE;", 55u)]
    [InlineData("REPEAT i := i + 3; UNTIL i >= n END_REPEAT; f := i;", 12u)]
    [InlineData("FOR i := 1 TO 100 DO IF i > n THEN EXIT; END_IF; f := f + 1; END_FOR;", 10u)]
    [InlineData("WHILE TRUE DO i := i + 1; IF i >= n THEN EXIT; END_IF; END_WHILE; f := i;", 10u)]
    [InlineData("REPEAT i := i + 1; IF i = 4 THEN EXIT; END_IF; UNTIL i >= n END_REPEAT; f := i;", 4u)]
    [InlineData("FOR i := 1 TO n DO IF i MOD 2 = 0 THEN CONTINUE; END_IF; f := f + i; END_FOR;", 25u)]
    [InlineData("WHILE i < n DO i := i + 1; IF i MOD 3 = 0 THEN CONTINUE; END_IF; f := f + 1; END_WHILE;", 7u)]
    [InlineData("REPEAT i := i + 1; IF i < 5 THEN CONTINUE; END_IF; f := f + i; UNTIL i >= 3 END_REPEAT;", 0u)]
    [InlineData("FOR i := 1 TO n DO FOR j := 1 TO n DO IF j > i THEN EXIT; END_IF; f := f + 1; END_FOR; END_FOR;", 55u)]
    [InlineData("FOR i := 1 TO n DO f := i; IF i = 6 THEN RETURN; END_IF; END_FOR; f := 100;", 6u)]
    public void Loops_WithExitContinueAndReturn(string body, uint expected)
    {
        // With n = 10: FOR BY 2 adds 1+3+5+7+9 = 25. The CONTINUE in REPEAT still goes to UNTIL,
        // so at i = 3 the loop ends before anything is added, giving 0. An inner EXIT leaves only
        // the inner loop, so the nested loop adds 1 to 10 for 55. RETURN skips f := 100.
        Assert.Equal(expected, Run($"FUNCTION f : UDINT\nVAR_INPUT n : UDINT; END_VAR\nVAR i, j : UDINT; END_VAR\n{body}\nEND_FUNCTION", 10u));
    }

    [Fact]
    public void ArrayArgumentAndArrayResult_TakeOneSlotAnElement_FirstElementFirst()
    {
        var host = HostWith("FUNCTION f : ARRAY[1..3] OF UDINT\nVAR_INPUT k : UDINT; src : ARRAY[0..1] OF UDINT; END_VAR\n" +
                            "f[1] := k; f[2] := src[0] * 10; f[3] := src[1] * 100;\nEND_FUNCTION");

        // k = 7 and src = [2, 3] take one slot per element, first element first, so the three
        // result slots read 7, 2*10 and 3*100.
        Assert.Equal(new uint[] { 7, 20, 300 }, Simulate(host, "f", 3, 7u, 2u, 3u));
    }

    [Fact]
    public void Arrays_AreReadWrittenCopiedPassedByValueAndReturned()
    {
        // sum sets x[1] to 0, yet b[1] stays 10 in the result, so arrays are passed by value; k is
        // 2.
        var host = HostWith(
            "FUNCTION f : ARRAY[1..4] OF UDINT\nVAR_INPUT k : UDINT; END_VAR\n" +
            "VAR a : ARRAY[1..4] OF UDINT := [10, 20, 30, 40]; b : ARRAY[1..4] OF UDINT; c : ARRAY[0..2] OF UDINT; END_VAR\n" +
            "a[k + 1] := a[k] + 5;\nb := a;\nb[4] := sum(b);\nc := made(k);\n" +
            "f := b;\nf[1] := a[1] + sum(b) * 1000;\nf[2] := c[0] + c[1] * 10 + c[2] * 100;\nEND_FUNCTION",
            "FUNCTION sum : UDINT\nVAR_INPUT x : ARRAY[1..4] OF UDINT; END_VAR\nVAR i : UDINT; END_VAR\n" +
            "FOR i := 1 TO 4 DO sum := sum + x[i]; END_FOR;\nx[1] := 0;\nEND_FUNCTION",
            "FUNCTION made : ARRAY[0..2] OF UDINT\nVAR_INPUT r : UDINT; END_VAR\nVAR t : ARRAY[0..2] OF UDINT := [1, 2, 3]; END_VAR\n" +
            "t[1] := r * 7;\nmade := t;\nEND_FUNCTION");

        // a = [10, 20, 25, 40]; b[4] = 95; b = [10, 20, 25, 95] sums to 150; c = [1, 14, 3].
        Assert.Equal(new uint[] { 150010, 441, 25, 95 }, Simulate(host, "f", 4, 2u));
    }

    [Fact]
    public void BitAccess_ReadsAndWritesSingleBits()
    {
        var source = "FUNCTION f : UDINT\nVAR_INPUT a : UDINT; END_VAR\nVAR b : UDINT := 255; c : BOOL; END_VAR\n" +
                     "b.0 := FALSE;\nb.9 := a.2 AND a.0;\nb.3 := a.1;\nc := a.2;\nf := b + bool_to_udint(c) * 10000;\nEND_FUNCTION";

        // a = 2#101: b = 2#10_1111_0110 = 758.
        Assert.Equal(10758u, Run(source, 5u));
    }

    [Fact]
    public void Locals_StartFromTheirDefaultValues_WhenSimulatedAndWhenCalled()
    {
        var locals = "FUNCTION loc : REAL\nVAR_INPUT a : UDINT; END_VAR\n" +
                     "VAR x : REAL := 1.5; y : UDINT := 7; z : BOOL := TRUE; t : TIME := T#2s; d : DT := DT#2000-01-02-00:00:00; n : UDINT; END_VAR\n" +
                     "loc := x + udint_to_real(y + n + time_to_udint(t) + dt_to_udint(d) + a) + bool_to_real(z);\nEND_FUNCTION";
        // wrap calls loc, which checks that locals also start from their initial values when the
        // function is called and not only when it is simulated.
        var host = HostWith(locals, "FUNCTION wrap : REAL\nVAR_INPUT a : UDINT; END_VAR\nwrap := loc(a);\nEND_FUNCTION");

        // 1.5 + 7 + 0 + 2000 for T#2s in milliseconds + 86400 seconds for the DT + a = 2 + 1 for
        // TRUE = 88411.5.
        Assert.Equal(88411.5f, Real(Simulate(host, "loc", 1, 2u).Single()));
        Assert.Equal(88411.5f, Real(Simulate(host, "wrap", 1, 2u).Single()));
    }

    [Fact]
    public void CallsOfUserFunctions_PassArgumentsInOrderAndGiveTheirResults()
    {
        // With a = 3 and b = 4: half(3.0) = 1.5 > 1.0 sets f to 1000, digits(3, 4) = 34 and
        // digits(34, 3) = 343, for 1343.
        uint result = Run([
            "FUNCTION f : UDINT\nVAR_INPUT a, b : UDINT; END_VAR\n" +
            "IF half(udint_to_real(a)) > 1.0 THEN f := 1000; END_IF;\nf := f + digits(digits(a, b), a);\nEND_FUNCTION",
            "FUNCTION digits : UDINT\nVAR_INPUT x, y : UDINT; END_VAR\nVAR ten : UDINT := 10; END_VAR\ndigits := x * ten + y;\nEND_FUNCTION",
            "FUNCTION half : REAL\nVAR_INPUT r : REAL; END_VAR\nhalf := r / 2.0;\nEND_FUNCTION"], 3u, 4u);

        Assert.Equal(1343u, result);
    }

    [Theory]
    [InlineData("UDINT", "real_to_udint(2.7)", 2.0)]
    [InlineData("UDINT", "real_to_udint(-2.7)", 0.0)]
    [InlineData("REAL", "udint_to_real(a)", 5.0)]
    [InlineData("REAL", "bool_to_real(TRUE)", 1.0)]
    [InlineData("UDINT", "bool_to_udint(a > 4)", 1.0)]
    [InlineData("BOOL", "udint_to_bool(a)", 1.0)]
    [InlineData("BOOL", "real_to_bool(3.5)", 1.0)]
    [InlineData("BOOL", "real_to_bool(0.0)", 0.0)]
    [InlineData("UDINT", "time_to_udint(udint_to_time(a) + T#1s)", 1005.0)]
    [InlineData("UDINT", "dt_to_udint(udint_to_dt(a))", 5.0)]
    [InlineData("REAL", "abs(-2.5)", 2.5)]
    [InlineData("REAL", "pow(2.0, 3.0)", 8.0)]
    [InlineData("UDINT", "shl(a, 4)", 80.0)]
    [InlineData("UDINT", "shl(a, 32)", 0.0)]
    [InlineData("UDINT", "shr(256, a)", 8.0)]
    [InlineData("UDINT", "dc32(a)", 32.0)]
    [InlineData("UDINT", "cd32(9)", 3.0)]
    public void PredefinedFunctions(string type, string expression, double expected)
    {
        // a is 5 in every case: udint_to_time(5) + T#1s = 1005 shows TIME counts milliseconds;
        // real_to_udint drops the fraction and gives 0 for a negative value; shl by 32 gives 0.
        var result = Run($"FUNCTION f : {type}\nVAR_INPUT a : UDINT; END_VAR\nf := {expression};\nEND_FUNCTION", 5u);

        // REAL results are compared as float bits turned back into a value, and the others as
        // their integer value.
        Assert.Equal(expected, type == "REAL" ? Real(result) : (double)result);
    }

    [Theory]
    [InlineData(10)]
    [InlineData(6)]
    [InlineData(4)]
    [InlineData(0)]
    public void SimulateFunction_ThrowsSimulationException_ForAStackOfWrongSize(int length)
    {
        // sq takes 8 bytes, one result slot and one argument, and every length in the data is
        // different from that.
        var host = HostWith(Square);

        Assert.Throws<SimulationException>(() =>
            host.SimulateFunctionService.Simulate(new SimulateFunctionRequest(Id("sq"), new byte[length], 0, Clock)));
    }

    [Fact]
    public void SimulateFunction_ThrowsSimulationException_ForAnEndlessLoop()
    {
        var host = HostWith("FUNCTION f : UDINT\nVAR_INPUT a : UDINT; END_VAR\nWHILE TRUE DO f := f + a; END_WHILE;\nEND_FUNCTION");

        // A loop that never ends is cut off with a SimulationException, so the test does not hang.
        Assert.Throws<SimulationException>(() => Simulate(host, "f", 1, 1u));
    }

    // ---- J10: simulate a function block instance

    private const string Counter = "FUNCTION_BLOCK counter\nVAR_INPUT inc : UDINT; END_VAR\nVAR_OUTPUT total, runs : UDINT; END_VAR\n" +
                                   "VAR last : UDINT; r : REAL; END_VAR\n" +
                                   "total := total + inc + last;\nlast := inc;\nruns := runs + 1;\nr := r + 0.5;\nEND_FUNCTION_BLOCK";

    [Fact]
    public void J10_SimulateFunctionBlock_ReturnsEveryVariableAfterOneRun()
    {
        var host = HostWith(Counter);

        var variables = SimulateBlock(host, "counter", 1,
            Instance(host, "counter", 1, ("inc", [5]), ("total", [100]), ("last", [3]), ("r", [BitConverter.SingleToUInt32Bits(1f)])));

        // All five declared variables come back, including runs, which was not given.
        Assert.Equal(5, variables.Count);
        Assert.Equal(new uint[] { 5 }, Value(host, variables, "counter", 1, "inc"));
        // total = 100 + inc 5 + last 3 = 108; last then becomes 5, runs becomes 1, and r goes from
        // 1.0 to 1.5.
        Assert.Equal(new uint[] { 108 }, Value(host, variables, "counter", 1, "total"));
        Assert.Equal(new uint[] { 1 }, Value(host, variables, "counter", 1, "runs"));
        Assert.Equal(new uint[] { 5 }, Value(host, variables, "counter", 1, "last"));
        Assert.Equal(1.5f, Real(Value(host, variables, "counter", 1, "r").Single()));
    }

    [Fact]
    public void FunctionBlock_KeepsItsLocalsAndOutputs_WhenTheReturnedVariablesAreSentBack()
    {
        var host = HostWith(Counter);

        var first = SimulateBlock(host, "counter", 1, Instance(host, "counter", 1, ("inc", [5])));
        // Sending the returned list back in runs a second cycle on the kept state.
        var second = SimulateBlock(host, "counter", 1, first);

        // The first run leaves total 5 and last 5, so the second adds 5 + 5 to give 15; runs
        // reaches 2 and r reaches 0.5 + 0.5.
        Assert.Equal(new uint[] { 15 }, Value(host, second, "counter", 1, "total"));
        Assert.Equal(new uint[] { 2 }, Value(host, second, "counter", 1, "runs"));
        Assert.Equal(1f, Real(Value(host, second, "counter", 1, "r").Single()));
    }

    [Fact]
    public void FunctionBlock_CallsANestedInstanceWithInputsAndOutputs()
    {
        var host = HostWith(Square,
            "FUNCTION_BLOCK inner\nVAR_INPUT inc : UDINT; arr : ARRAY[1..3] OF UDINT; END_VAR\n" +
            "VAR_OUTPUT total, flags : UDINT; cp : ARRAY[1..3] OF UDINT; END_VAR\nVAR hist : ARRAY[0..1] OF UDINT; END_VAR\n" +
            "total := total + sq(inc);\nhist[1] := hist[0];\nhist[0] := inc;\nflags.2 := inc > 3;\n" +
            "cp := arr;\ncp[1] := hist[1] + time_to_udint(get_time());\nEND_FUNCTION_BLOCK",
            "FUNCTION_BLOCK outer\nVAR_INPUT x : UDINT; END_VAR\nVAR_OUTPUT y, z : UDINT; w : ARRAY[1..3] OF UDINT; END_VAR\n" +
            "VAR in1 : inner; loc : ARRAY[1..3] OF UDINT; END_VAR\n" +
            "in1.arr := loc;\nin1.arr[2] := x;\nin1(inc := x * 2, total => y);\nz := in1.flags + in1.cp[3] * 10;\nw := in1.cp;\nEND_FUNCTION_BLOCK");
        // in1 holds 2, the id of the inner instance that the list also carries; each of the two
        // blocks has six variables, so twelve in all.
        var variables = Instance(host, "outer", 1, ("x", [7]), ("in1", [2]), ("loc", [4, 5, 6]))
            .Concat(Instance(host, "inner", 2, ("total", [100]), ("hist", [10, 11])));

        var result = SimulateBlock(host, "outer", 1, variables);

        Assert.Equal(12, result.Count);
        // inner gets inc = 14, so total = 100 + 14*14 = 296, and that value is copied out to y.
        Assert.Equal(new uint[] { 296 }, Value(host, result, "outer", 1, "y"));
        // flags.2 is set because 14 > 3, so flags = 4; cp[3] = 6, and 4 + 60 = 64.
        Assert.Equal(new uint[] { 64 }, Value(host, result, "outer", 1, "z"));
        // arr = [4, 7, 6] after loc and x; cp[1] = hist[1] 10 + get_time 1234 = 1244.
        Assert.Equal(new uint[] { 1244, 7, 6 }, Value(host, result, "outer", 1, "w"));
        Assert.Equal(new uint[] { 4, 7, 6 }, Value(host, result, "inner", 2, "arr"));
        Assert.Equal(new uint[] { 14, 10 }, Value(host, result, "inner", 2, "hist"));
        Assert.Equal(new uint[] { 4 }, Value(host, result, "inner", 2, "flags"));
    }

    [Fact]
    public void FunctionBlockArrayVariable_KeepsPinnedElementsOnAWholeArrayPopAndResetsToItsInitialValues()
    {
        var host = HostWith("FUNCTION_BLOCK arrays\nVAR_INPUT i : UDINT; END_VAR\nVAR_OUTPUT a : ARRAY[0..2] OF UDINT; w : ARRAY[0..1] OF UDINT; END_VAR\n" +
                            "a := a;\nEND_FUNCTION_BLOCK");
        // Builds an array variable directly from raw bytes with a given element size, using the
        // type that the arrays template declares for that name.
        SimulationFunctionBlockArrayVariable Array(string name, byte[] value, int elementSize) => new(value, new FbVariableIdentificator(0, 1),
            (ArrayType)host.Units.LoadFunctionBlockBySourceFileId(Id("arrays")).GetAllGlobalVariables().Single(v => v.Name == name).Type,
            new VariableName(name, "arrays"), Id("arrays"), elementSize);
        // Only the environment's Stack is used here, so the other arguments are placeholders.
        var environment = new SimulationEnvironment(null!, new Dictionary<int, string>(), new Dictionary<int, Backend.Environments.NetworkLocatedFunction>(), Id("arrays"));

        // Three 2-byte elements, the second pinned, take the words 0x00080009 and 7 from the stack.
        var packed = Array("a", [1, 0, 2, 0, 3, 0], 2);
        packed.FixValueByIndex(1);
        Array("w", new uint[] { 0x00080009, 7 }.SelectMany(BitConverter.GetBytes).ToArray(), 4).PushValueToStack(environment.Stack);
        // The result shows element 0 keeping only the low 16 bits of 0x00080009, the pinned
        // element keeping its 2, and the last element taking 7.
        packed.UpdateValueFromStack(environment);
        Assert.Equal(new byte[] { 9, 0, 2, 0, 7, 0 }, packed.GetValue());

        // A reset goes back to the values the variable was built with, also after an edit made since an earlier reset.
        var plain = Array("a", new uint[] { 1, 2, 3 }.SelectMany(BitConverter.GetBytes).ToArray(), 4);
        plain.UpdateDisplayedValueByIndex(5u, 0);
        plain.ResetValueToDefault();
        plain.UpdateDisplayedValueByIndex(6u, 0);
        // The second reset also returns [1, 2, 3] and not the value 5 from the earlier edit.
        plain.ResetValueToDefault();
        Assert.Equal(new uint[] { 1, 2, 3 }.SelectMany(BitConverter.GetBytes), plain.GetValue());
    }

    // ---- J14: the clock

    [Fact]
    public void J14_SimulatedCode_ReadsTheRequestsTimeAndDateTime()
    {
        // a is never read; the function only returns the two clock readings from the request.
        var host = HostWith("FUNCTION f : ARRAY[0..1] OF UDINT\nVAR_INPUT a : UDINT; END_VAR\n" +
                            "f[0] := time_to_udint(get_time());\nf[1] := dt_to_udint(get_date_time());\nEND_FUNCTION");

        // 1234 ms; 2001-01-01 00:00:05 is 366 days and 5 seconds after 2000-01-01.
        Assert.Equal(new uint[] { 1234, 31622405 }, Simulate(host, "f", 2, 0u));
    }

    [Fact]
    public void UnixDateTimeSince2000Provider_GivesTheCurrentTimeInSecondsSince2000()
    {
        var provider = new UnixDateTimeSince2000Provider(new DateTimeProvider());

        // The readings are taken before and after with DateTime.Now, like the provider's reading,
        // and floor and ceiling keep a whole-second result inside the range whichever way it
        // rounds.
        var before = (DateTime.Now - new DateTime(2000, 1, 1)).TotalSeconds;
        var now = provider.GetCurrentDateTimeAsUnixTimeSince2000();
        var after = (DateTime.Now - new DateTime(2000, 1, 1)).TotalSeconds;

        Assert.InRange(now, Math.Floor(before), Math.Ceiling(after));
    }
}
