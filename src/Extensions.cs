/*
 * Small LINQ-style helpers shared across the toolchain: wrapping single values as sequences,
 * emptiness and null filtering, eager iteration, string formatting shortcuts, caret hit-testing
 * against code elements, and walking up the wrapped syntax tree to find an enclosing parser node
 * of a given type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StParser;

namespace Jalmenex.STLanguage;

public static class Extensions
{
    public static IEnumerable<T> ToEnumerable<T>(this T item) => Enumerable.Repeat(item, 1);

    public static bool IsEmpty<T>(this IEnumerable<T> enumerable) => !enumerable.Any();

    public static IEnumerable<T> Append<T>(this IEnumerable<T> enumerable, T item)
        => enumerable.Concat(Enumerable.Repeat(item, 1));

    public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
    {
        foreach (var item in enumerable)
            action(item);
    }

    public static IEnumerable<T> NotNull<T>(this IEnumerable<T> enumerable) => enumerable.Where(o => o != null);

    /// <summary>
    /// Both ends are inclusive, so a caret touching either edge counts: an element at offset 10
    /// with length 5 matches offset 15 with selection length 0, since 10 &lt;= 15 and 15 &lt;= 15.
    /// </summary>
    public static bool IsAtPosition(this ICodeElement codeElement, int offset, int selectionLength)
        => codeElement.Offset <= offset + selectionLength && offset <= codeElement.Offset + codeElement.Length;

    public static string Format(this string str, params object[] args) => string.Format(str, args);

    public static string Format(this string str, object arg0) => string.Format(str, arg0);

    public static string Format(this string str, object arg0, object arg1) => string.Format(str, arg0, arg1);

    public static string Format(this string str, object arg0, object arg1, object arg2)
        => string.Format(str, arg0, arg1, arg2);

    /// <summary>
    /// The search starts at the node itself, then follows Parent links, and returns the first inner
    /// node of type T, or default when the root is passed.
    /// </summary>
    public static T? FindInParents<T>(this SyntaxTree.SyntaxNode node)
    {
        for (SyntaxTree.SyntaxNode? p = node; p is not null; p = p.Parent)
        {
            if (p.InnerNode is T t)
                return t;
        }

        return default;
    }
}
