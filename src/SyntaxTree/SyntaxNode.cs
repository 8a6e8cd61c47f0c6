/*
 * A mutable wrapper around a parser node that adds parent and child links and a resolved type for
 * semantic analysis.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StParser;
using StParser.Expressions;
using StParser.Types;

namespace Jalmenex.STLanguage.SyntaxTree;

public class SyntaxNode
{
    private StType _type = StType.Undefined;

    public SyntaxNode(ISyntaxNode innerNode)
    {
        InnerNode = innerNode;
    }

    public IList<SyntaxNode> Children { get; set; } = new SyntaxNode[0];

    public ISyntaxNode InnerNode { get; }

    public SyntaxNode? Parent { get; set; }

    /// <summary>
    /// Setting the type also writes it to the inner parser node when that node is an expression,
    /// keeping both in step. The default Undefined is never pushed.
    /// </summary>
    public StType Type
    {
        get => _type;
        set
        {
            _type = value;
            if (InnerNode is IExpression expression)
                expression.Type = _type;
        }
    }

    public override string ToString() => $"{InnerNode} : {Type}"; 
}
