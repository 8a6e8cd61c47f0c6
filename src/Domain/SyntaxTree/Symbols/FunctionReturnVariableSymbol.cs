/*
 * Wraps an existing VariableSymbol to mark it as the return variable of a named function. Every
 * position, name, type and description member reads through to the wrapped symbol, and only
 * FunctionName is stored here.
 */
using StParser;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

internal class FunctionReturnVariableSymbol : IVariableSymbol
{
    /// <summary>
    /// Private and set once in the constructor. A null argument is not rejected there and only
    /// surfaces when a member is first read.
    /// </summary>
    VariableSymbol VariableSymbol { get; }
    public string FunctionName { get; }

    public int Offset => VariableSymbol.Offset;
    public int Length => VariableSymbol.Length;
    public int Line => VariableSymbol.Line;
    public int Column => VariableSymbol.Column;
    public string Description => VariableSymbol.Description;

    public string ParentSourceFileId => VariableSymbol.ParentSourceFileId;
    public string VariableName => VariableSymbol.VariableName;
    public StType VariableType => VariableSymbol.VariableType;

    public FunctionReturnVariableSymbol(VariableSymbol variableSymbol, string functionName)
    {
        VariableSymbol = variableSymbol;
        FunctionName = functionName;
    }
}
