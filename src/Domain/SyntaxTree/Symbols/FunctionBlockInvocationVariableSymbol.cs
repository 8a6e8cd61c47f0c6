/*
 * A variable symbol for a function block invocation that also carries the uid of the declaration
 * unit it belongs to.
 */
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

using StParser;

internal class FunctionBlockInvocationVariableSymbol : VariableSymbol
{
    /// <summary>
    /// Both constructors hand the name, type and position to the base VariableSymbol. They differ
    /// only in whether the position comes as separate numbers or from a code element.
    /// </summary>
    internal FunctionBlockInvocationVariableSymbol(string variableName, StType variableType, int offset, int length,
        int line, int column, string sourceFile, string declarationUnitUid) : base(variableName, variableType, offset,
        length, line, column, sourceFile)
    {
        DeclarationUnitUid = declarationUnitUid;
    }

    internal FunctionBlockInvocationVariableSymbol(string variableName, StType variableType,
        ICodeElement element, string sourceFile, string declarationUnitUid) : base(variableName, variableType, element,
        sourceFile)
    {
        DeclarationUnitUid = declarationUnitUid;
    }

    public string DeclarationUnitUid { get; }
}
