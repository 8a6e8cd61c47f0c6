/*
 * Checks CASE statements in two ways: the condition's resolved type must be equivalent to Int, and
 * no two case labels may overlap. Labels from all branches are flattened and every unordered pair
 * is tested. Each overlapping pair is reported once, positioned at its first label. Integer
 * literals compare by value and ranges by their limits; any other mix of label kinds counts as
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Properties;
using StParser;
using Jalmenex.STLanguage.SyntaxTree;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class CaseOfAnalizer
        : IExpressionAnalizer
    {
        /// <summary>
        /// The comparer is stateless, so one instance serves every call. It treats (a, b) and (b,
        /// a) as the same overlap.
        /// </summary>
        private static readonly OverlapComparer _comparer = new OverlapComparer();

        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (!(node.InnerNode is CaseOfStatement caseOfStatement))
            {
                yield break;
            }

            // The condition's type is read from the child syntax node that wraps it; SelectByInner
            // throws if no child wraps it.
            if (!StType.Int.AreEquivalent(node.Children.SelectByInner(caseOfStatement.Condition).Type))
            {
                yield return new ProgramError(caseOfStatement.Condition,
                                              Resources.ProgramError_CaseOfConditionMustBeOfTypeInt,
                                              environment.SourceFileId);
            }

            // Labels of all branches are pooled, so two labels inside one branch are compared as
            // well. Labels 1 and 2..5 in one case and 3 in another give the pairs (1, 2..5), (1,
            // 3) and (2..5, 3), and only the last overlaps.
            IEnumerable<CaseOverlap> overlaps =
                caseOfStatement.Cases.SelectMany(c => c.Conditions)
                               .SelectAllPairs()
                               .Where(AreOverlaping)
                               .Select(pair => new CaseOverlap(pair.Item1, pair.Item2))
                               .Distinct(_comparer);

            foreach (CaseOverlap overlap in overlaps)
            {
                // Both expressions are placed in the message through their string form.
                string message = string.Format(Resources.ProgramError_CaseOverlap, overlap.First, overlap.Second);
                yield return new ProgramError(overlap.First,
                                              message,
                                              environment.SourceFileId);
            }
        }

        /// <summary>
        /// Any combination other than literal/literal, literal/range or range/range falls through
        /// to true. A label of any other expression kind is therefore always reported as
        /// overlapping.
        /// </summary>
        private bool AreOverlaping((IExpression, IExpression) expressions)
        {
            switch (expressions.Item1)
            {
                case IntegerExpression first:
                    {
                        switch (expressions.Item2)
                        {
                            case IntegerExpression second:
                                return first.Value == second.Value;
                            case RangeExpression rangeExpression:
                                // The arguments are swapped so the range comes first, as the
                                // overload requires.
                                return AreOverlaping(rangeExpression, first);
                        }

                        break;
                    }
                case RangeExpression first:
                    {
                        switch (expressions.Item2)
                        {
                            case RangeExpression second:
                                return AreOverlaping(first, second);
                            case IntegerExpression second:
                                return AreOverlaping(first, second);
                        }

                        break;
                    }
            }

            return true;
        }


        /// <summary>
        /// Closed intervals overlap when each starts no later than the other ends. 1..5 and 5..9
        /// overlap at 5; 1..4 and 5..9 do not.
        /// </summary>
        internal static bool AreOverlaping(RangeExpression first, RangeExpression second)
        {
            (uint start, uint end) = GetLimits(first);

            (uint start2, uint end2) = GetLimits(second);

            return start <= end2 && start2 <= end;
        }

        internal static bool AreOverlaping(RangeExpression range, IntegerExpression literal)
        {
            (uint start, uint end) = GetLimits(range);
            // Both ends are inclusive: 5 lies within 1..5.
            return literal.Value >= start && literal.Value <= end;
        }

        /// <summary>
        /// A side that is not an integer literal is treated as open. A non-literal left limit
        /// becomes 0 and a non-literal right limit becomes uint.MaxValue, so such a range reaches
        /// every value on that side.
        /// </summary>
        internal static (uint, uint) GetLimits(RangeExpression rangeExpression)
        {
            uint leftValue =
                (rangeExpression.Left as IntegerExpression)?.Value ?? 0;

            uint rightValue =
                (rangeExpression.Right as IntegerExpression)?.Value ?? uint.MaxValue;

            return (leftValue, rightValue);
        }

        /// <summary>
        /// Holds one overlapping pair of labels, in the order the pair was produced.
        /// </summary>
        private class CaseOverlap
        {
            public CaseOverlap(IExpression first, IExpression second)
            {
                First = first;

                Second = second;
            }

            public IExpression First { get; }

            public IExpression Second { get; }
        }

        private class OverlapComparer :
            IEqualityComparer<CaseOverlap>
        {
            /// <summary>
            /// Comparison ignores order and uses reference equality on the expressions, so (a, b)
            /// equals (b, a). A null on either side is never equal, even to another null.
            /// </summary>
            public bool Equals(CaseOverlap x, CaseOverlap y)
            {
                if (x == null ||
                    y == null)
                {
                    return false;
                }

                return x.First == y.First && x.Second == y.Second ||
                       x.First == y.Second && x.Second == y.First;
            }

            public int GetHashCode(CaseOverlap obj)
            {
                // XOR is symmetric, so swapped pairs get the same hash, as Equals requires.
                return obj.First.GetHashCode() ^ obj.Second.GetHashCode();
            }
        }
    }
}
