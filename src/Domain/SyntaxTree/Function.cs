/*
 * Value object describing a user or predefined function: its name, return type, argument and local
 * variables, and documentation, with null documentation replaced by the empty instance. Equality
 * compares type, predefined flag, name, every argument and local in order, then documentation, so
 * reordering arguments makes two functions unequal. AllocateToNetwork pairs the function with a
 * network and the stack layout computed for it.
 */
using System.Collections.Generic;
using Jalmenex.STLanguage.Backend.Environments;
using Jalmenex.STLanguage.Domain.Documentation;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree;

public class Function : DomainTemplates.ValueObject<Function>, IFunction
{
    public Function(
        string name,
        StType type,
        IReadOnlyList<Variable> arguments,
        IReadOnlyList<LocalVariable> locals,
        bool isPredefined,
        FunctionDocumentation documentation = default)
    {
        Name = name;
        Type = type;
        Arguments = arguments;
        Locals = locals;
        IsPredefined = isPredefined;
        Documentation = documentation ?? FunctionDocumentation.Empty;
    }

    public string Name { get; }
    public StType Type { get; }
    public IReadOnlyList<Variable> Arguments { get; }
    public IReadOnlyList<LocalVariable> Locals { get; }
    public FunctionDocumentation Documentation { get; }
    public bool IsPredefined { get; }

    public string GetNameWithoutNamespace()
    {
        // LastIndexOf gives -1 when there is no dot, so the slice starts at 0. For "A.B.F" the
        // start is 4 and "F" is returned.
        var nameStart = Name.LastIndexOf('.') + 1;
        return nameStart >= 0 ? Name[nameStart..] : Name;
    }
    
    protected override IEnumerable<object> GetEqualityAttributes()
    {
        yield return Type;
        yield return IsPredefined;
        yield return Name;

        foreach (var item in Arguments)
        {
            yield return item;
        }

        foreach (var item in Locals)
        {
            yield return item;
        }
        
        yield return Documentation;
    }

    public NetworkLocatedFunction AllocateToNetwork(ProgramNetwork programNetwork,
        AllocateVariablesToStackService allocateVariablesToStackService) =>
        new(this, programNetwork, allocateVariablesToStackService.AllocateByFunction(this));
}
