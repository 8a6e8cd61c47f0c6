/*
 * Loads built-in function blocks and functions from their source documents. Each parsed tree gets
 * a scope environment whose parent is the global environment and is marked as a system unit. Both
 * methods are lazy iterators, so parsing happens only as the result is enumerated, and each
 * enumeration parses again and builds fresh environments. Parsing uses the overload without static
 * analysis, and its exceptions are not caught here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.SourceModel;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain;

public class InitializeSystemComponentsService : IInitializeSystemComponentsService
{
    private readonly IParseService _parseService;

    public InitializeSystemComponentsService(IParseService parseService)
    {
        _parseService = parseService;
    }

    public IEnumerable<AbstractSyntaxTree> InitializeFunctionBlocks(IEnumerable<UserSourceDocument> files)
    {
        foreach (var file in files)
        {
            var ast = GetAbstractSyntaxTree(file);
            // Only the first root node is used, and a document whose first node is not a function
            // block statement throws InvalidCastException.
            var statement = (FunctionBlockStatement)GetSyntaxNode(ast);

            var functionBlock = FunctionBlockTemplate.FromStatement(statement,
                new FunctionBlockInstanceDeclarationSpecification(ProgramEnvironment.Global), ast.SourceFileId);

            ast.Environment = ProgramEnvironmentFactory.FromFunctionBlock(functionBlock, ProgramEnvironment.Global, ast);
            ast.Environment.IsSystemCurrentUnit = true;
            yield return ast;
        }
    }

    public IEnumerable<AbstractSyntaxTree> InitializeFunctions(IEnumerable<UserSourceDocument> files)
    {
        foreach (var file in files)
        {
            var ast = GetAbstractSyntaxTree(file);
            var node = (FunctionStatement)GetSyntaxNode(ast);
            ast.Environment = ProgramEnvironmentFactory.FromFunction(node, ProgramEnvironment.Global, ast);
            ast.Environment.IsSystemCurrentUnit = true;
            yield return ast;
        }
    }

    private AbstractSyntaxTree GetAbstractSyntaxTree(UserSourceDocument file)
    {
        var parseTree = _parseService.ParseSourceCode(file.Code);
        return AbstractSyntaxTree.From(parseTree, file.FileId);
    }

    /// <summary>
    /// Throws InvalidOperationException when the tree has no root nodes or the first one has no
    /// inner node.
    /// </summary>
    private static ISyntaxNode GetSyntaxNode(AbstractSyntaxTree ast) =>
        ast.RootNodes.FirstOrDefault()?.InnerNode ?? throw new InvalidOperationException();
}
