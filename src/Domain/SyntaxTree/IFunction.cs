/*
 * A function's name, return type, arguments, locals, predefined flag and documentation.
 * AllocateToNetwork takes a ProgramNetwork and an AllocateVariablesToStackService and returns a
 * NetworkLocatedFunction.
 */
using Jalmenex.STLanguage.Backend.Environments;
using Jalmenex.STLanguage.Domain.Documentation;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree;

/// <summary>
/// Signature of a user or predefined function.
/// </summary>
public interface IFunction
{
    string Name { get; }

    StType Type { get; }

    IReadOnlyList<Variable> Arguments { get; }

    IReadOnlyList<LocalVariable> Locals { get; }

    bool IsPredefined { get; }

    FunctionDocumentation Documentation { get; }

    string GetNameWithoutNamespace();

    NetworkLocatedFunction AllocateToNetwork(ProgramNetwork programNetwork,
        AllocateVariablesToStackService allocateVariablesToStackService);
}
