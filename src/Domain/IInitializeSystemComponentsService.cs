/*
 * Gives syntax trees for system function and function block source documents, with one method for
 * each kind.
 */
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain;

public interface IInitializeSystemComponentsService
{
    IEnumerable<AbstractSyntaxTree> InitializeFunctionBlocks(IEnumerable<UserSourceDocument> files);

    IEnumerable<AbstractSyntaxTree> InitializeFunctions(IEnumerable<UserSourceDocument> files);
}
