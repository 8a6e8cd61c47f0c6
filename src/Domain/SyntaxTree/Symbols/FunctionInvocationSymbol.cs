/*
 * Records a call of a function at a position in a source file. Unlike the declaration symbols it
 * is a value object, so its equality is defined by the attributes listed below rather than by
 * instance.
 */
using DomainTemplates;
using StParser;
using StParser.Expressions;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

public class FunctionInvocationSymbol : ValueObject<FunctionInvocationSymbol>, ISymbol
{
    public FunctionInvocationSymbol(IFunction function, ICodeElement element, string sourceFile)
    {
        Function = function;
        Offset = element.Offset;
        Length = element.Length;
        Line = element.Line;
        Column = element.Column;
        ParentSourceFileId = sourceFile;
    }

    public string Description => $"function invocation {Function.Name}: {Function.Type}";
    public IFunction Function { get; }
    public int Offset { get; }
    public int Length { get; }
    public int Line { get; }
    public int Column { get; }
    public string ParentSourceFileId { get; }

    /// <summary>
    /// Yields the function, the full position, the file id and the description. A call at the same
    /// offset in another source file is therefore a different symbol.
    /// </summary>
    protected override IEnumerable<object?> GetEqualityAttributes()
    {
        yield return Function;
        yield return Offset;
        yield return Length;
        yield return Line;
        yield return Column;
        yield return ParentSourceFileId;
        yield return Description;
    }
}
