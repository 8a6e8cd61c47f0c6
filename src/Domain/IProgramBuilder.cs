/*
 * Program building: Parse gives trees for documents. Analyze takes a batch and returns nothing, or
 * takes one tree and returns one. BuildSyntaxTree and RebuildSyntaxTree give trees. BuildProgram
 * rebuilds only when asked.
 */
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain;

public interface IProgramBuilder
{
    BuildProgramResult BuildProgram(bool shouldRebuild = false);

    AbstractSyntaxTree BuildSyntaxTree(string document, string sourceFile);

    AbstractSyntaxTree RebuildSyntaxTree(object changes, AbstractSyntaxTree oldTree, string sourceFile);

    IEnumerable<AbstractSyntaxTree> Parse(IEnumerable<UserSourceDocument> files);

    void Analyze(IEnumerable<AbstractSyntaxTree> trees);

    AbstractSyntaxTree Analyze(AbstractSyntaxTree tree);
}
