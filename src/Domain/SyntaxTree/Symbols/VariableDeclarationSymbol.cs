/*
 * A variable symbol for a declaration, with its name and type taken from the variable and its
 * position from the declaring element.
 */
using StParser;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols
{
    public class VariableDeclarationSymbol : VariableSymbol
    {
        public VariableDeclarationSymbol(IVariable variable, ICodeElement element, string sourceFile) : base(variable.Name, variable.Type, element, sourceFile)
        {

        }
    }
}
