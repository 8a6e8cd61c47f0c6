/*
 * Wraps the parser's output for one source file as a tree of SyntaxNode objects and keeps two
 * error lists. Parse errors are fixed when the tree is built. Analysis errors can be added or
 * replaced later without touching the parse errors. From converts parser errors into ProgramError
 * values tagged with the source file id, and it builds every root statement into a node tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain;
using StParser;
using StParser.Statements;

namespace Jalmenex.STLanguage.SyntaxTree;

public class AbstractSyntaxTree
{
    private readonly IReadOnlyCollection<ProgramError> _parseErrors;
    private readonly List<ProgramError> _analysisErrors = new List<ProgramError>();

    public AbstractSyntaxTree(
        IEnumerable<ProgramError> programErrors, IEnumerable<SyntaxNode> rootNodes, string sourceFile)
    {
        _parseErrors = programErrors.ToArray();
        RootNodes = rootNodes.ToArray();
        SourceFileId = sourceFile;
    }

    public IReadOnlyCollection<SyntaxNode> RootNodes { get; }

    /// <summary>
    /// The lists are joined on each enumeration, so later analysis errors show up without
    /// rebuilding anything.
    /// </summary>
    public IEnumerable<ProgramError> Errors => _parseErrors.Concat(_analysisErrors);

    public string SourceFileId { get; }

    public ProgramEnvironment? Environment { get; set; }

    internal static AbstractSyntaxTree From(ParseSyntaxTree parseSyntaxTree, string sourceFileId)
        => new AbstractSyntaxTree(
            parseSyntaxTree.Errors.Select(
                error => new ProgramError(
                    error.Offset, error.Line, error.Column, error.Length, error.Message, sourceFileId)),
            parseSyntaxTree.RootStatements.Select(s => CreateSyntaxNode(s, parent: null)),
            sourceFileId);

    public void AddErrors(IEnumerable<ProgramError> errors)
    {
        _analysisErrors.AddRange(errors);
    }

    public void AddError(ProgramError error)
    {
        _analysisErrors.Add(error);
    }

    /// <summary>
    /// Only analysis errors are replaced; parse errors stay for the tree's whole lifetime.
    /// </summary>
    public void UpdateErrors(IEnumerable<ProgramError> newErrors)
    {
        _analysisErrors.Clear();
        _analysisErrors.AddRange(newErrors);
    }

    /// <summary>
    /// The wrapper is created before its children so each child can store it as Parent; the root
    /// gets a null parent.
    /// </summary>
    internal static SyntaxNode CreateSyntaxNode(ISyntaxNode node, SyntaxNode? parent)
    {
        var result = new SyntaxNode(node);

        result.Children = node.Children.Select(c => CreateSyntaxNode(c, result)).ToArray();
        result.Parent = parent;

        return result;
    }
}
