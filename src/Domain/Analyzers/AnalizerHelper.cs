/*
 * Extension helpers shared by the analyzers. They find a child syntax node by the parser node it
 * wraps, list the unordered pairs of a sequence, validate identifiers against a pattern and
 * against reserved and token words, and test a name for a dot. They hold no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StParser;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public static class AnalizerHelper
    {
        /// <summary>
        /// The match uses reference equality, so the child must wrap the very same parser node. If
        /// no child does, it throws ArgumentNullException, using the inner node's text as the
        /// parameter name.
        /// </summary>
        public static SyntaxNode SelectByInner(this IList<SyntaxNode> nodes, ISyntaxNode inner)
        {
            return nodes.FirstOrDefault(a => a.InnerNode == inner) ?? throw new ArgumentNullException(inner.ToString());
        }

        /// <summary>
        /// Yields each pair (x, y) where x comes earlier than y, so [a, b, c] gives (a, b), (a, c)
        /// and (b, c). The source is enumerated again for every element.
        /// </summary>
        public static IEnumerable<(T, T)> SelectAllPairs<T>(this IEnumerable<T> source)
        {
            return source.SelectMany((_, i) =>
                                         source.Where((_, j) =>
                                                          i < j),
                                     (x, y) =>
                                         (x, y));
        }


        public static bool IsIdentifierValid(this string identifier)
        {
            IEnumerable<string> tokens = Enum.GetValues(typeof(TokenType))
                                             .Cast<TokenType>()
                                             .Except(new[] { TokenType.None })
                                             .Select(item => item.ToUserString());
            
            // The name must start with a letter, followed by letters, digits, underscores or dots,
            // with no two underscores in a row: "a_b" passes, while "a__b" and "_a" fail. It must
            // also not be a reserved keyword. Ignoring case, it must not equal the user string of
            // any token type other than None.
            return System.Text.RegularExpressions.Regex.Match(identifier, "^(?!.*__.*)[a-zA-Z][a-zA-Z0-9_.]*(?<!__)$").Success &&
                   !ReservedKeyWords.IsReserved(identifier) &&
                   tokens.All(item => !string.Equals(identifier, item, StringComparison.OrdinalIgnoreCase));
        }

        public static bool HasPrefix(this string name)
        {
            // Any dot counts, wherever it sits in the name.
            return name.Contains('.');
        }
    }
}
