/*
 * Empty abstract base type for code actions; it declares no members.
 */
using Jalmenex.STLanguage.SyntaxTree;
using StParser;

namespace Jalmenex.STLanguage.Application
{
    public abstract class CodeAction
    {
    }
}
