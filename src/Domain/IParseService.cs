/*
 * Two ParseSourceCode overloads: with a source file id the result is an AbstractSyntaxTree,
 * without one it is a ParseSyntaxTree.
 */
using Jalmenex.STLanguage.SyntaxTree;
using StParser;

namespace Jalmenex.STLanguage.Domain;

public interface IParseService
{
    AbstractSyntaxTree ParseSourceCode(string sourceCode, string sourceFileId);

    ParseSyntaxTree ParseSourceCode(string sourceCode);
}
