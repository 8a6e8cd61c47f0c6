/*
 * A symbol that also carries a variable's name and StType.
 */
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

public interface IVariableSymbol : ISymbol
{
    string VariableName { get; }

    StType VariableType { get; }
}
