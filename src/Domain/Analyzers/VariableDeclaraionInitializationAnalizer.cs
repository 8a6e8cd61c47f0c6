/*
 * Checks one declaration node, either a plain variable or an array, and lazily yields a
 * ProgramError for each rule it breaks: the type must be known, function block instances have
 * placement and default-value limits, default values must be literals that fit the type, Time and
 * DateTimeSince2000 are barred from non-local sections, and array bounds and initializer lengths
 * are checked. Analize picks the helper by the inner node's kind and passes the node's parent,
 * whose inner node is tested as the variable section, while the grandparent's inner node gives the
 * enclosing function or function block.
 */
using StParser.Statements;
using StParser.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using StParser;
using StParser.Expressions;
using Jalmenex.STLanguage.Properties;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class VariableDeclaraionInitializationAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node == null)
            {
                // Analize is not an iterator, so this null check fires at call time, while the
                // helpers' checks run only when their results are enumerated.
                throw new ArgumentNullException(nameof(node));
            }

            ISyntaxNode innerNode = node.InnerNode;
            return innerNode switch
            {
                ArrayDeclarationStatement a => AnalyzeArrayDeclaration(a, environment, node.Parent),
                DeclarationStatement d => AnalizeSimpleDeclaration(d, environment, node.Parent),
                _ => Enumerable.Empty<ProgramError>()
            };
        }

        private static IEnumerable<ProgramError> AnalizeSimpleDeclaration(DeclarationStatement d,
            ProgramEnvironment environment, SyntaxNode parent)
        {
            var type = StType.TryGetDefaultTypes(d.TypeStatement.Type);

            // A name that is not a built-in type but matches a function block template, ignoring
            // case, is treated as an instance of that block.
            if (type == StType.Undefined && environment.GetAllFunctionBlockTemplates()
                    .Any(fb => string.Equals(fb.Name, d.TypeStatement.Type, StringComparison.OrdinalIgnoreCase)))
            {
                type = new StType(d.TypeStatement.Type);

                switch (parent.Parent?.InnerNode)
                {
                    // Inside a function the instance is reported, then the switch is left and the
                    // later checks still run with the block's type.
                    case FunctionStatement _:
                        yield return new ProgramError(d,
                            Resources.ProgramError_FbNotSupportedInFunctions, environment.SourceFileId);
                        break;
                    // Inside a function block all three block rules are checked, then yield break
                    // skips the type checks below.
                    case FunctionBlockStatement fb:
                        // The type is compared ignoring case, like the template lookup above.
                        if (string.Equals(fb.Name, d.TypeStatement.Type, StringComparison.OrdinalIgnoreCase))
                        {
                            var error = string.Format(Resources.ProgramError_FbInstanceRecursion, fb.Name);
                            yield return new ProgramError(d, error, environment.SourceFileId);
                        }

                        // If the parent's inner node is not a VariableStatement at all, this check
                        // does not fire.
                        if (parent.InnerNode is VariableStatement { Type: not DeclarationType.Local })
                        {
                            yield return new ProgramError(d, Resources.ProgramError_FbInstanceShouldDeclareInLocalVars,
                                environment.SourceFileId);
                        }

                        if (d.DefaultValue != null)
                        {
                            yield return new ProgramError(d.DefaultValue,
                                Resources.ProgramError_DefaultValueForFbInstanceNotSupported, environment.SourceFileId);
                        }

                        yield break;
                }
            }

            // Also reached by an instance outside a function block, since the type was
            // set above and is no longer Undefined.
            if (type == StType.Undefined)
            {
                type = new StType(d.TypeStatement.Type);
                var error = string.Format(Resources.ProgramError_UnknownType, type.Name);
                yield return new ProgramError(d, error, environment.SourceFileId);
            }

            // Only a literal of a fitting kind passes, so a variable name or a computed expression
            // given as the default is reported.
            if (d.DefaultValue != null && type != StType.Undefined && !IsLiteralOfType(type, d.DefaultValue))
            {
                var error = string.Format(Resources.ProgramError_DefaultValueMustBeLiteralOfType, type);
                yield return new ProgramError(d.DefaultValue, error, environment.SourceFileId);
            }

            // Time and date-time variables outside local sections are reported unless the
            // environment marks the current unit as the system unit; a missing flag counts as
            // false.
            if (type == StType.Time)
            {
                if (!environment.IsSystemCurrentUnit.GetValueOrDefault(false))
                {
                    if (parent.InnerNode is VariableStatement { Type: not DeclarationType.Local })
                    {
                        var error = String.Format(Resources.ProgramError_VariableTypeIsNotSupportedInSignature, type);

                        yield return new ProgramError(d, error, environment.SourceFileId);
                    }
                }
            }

            if (type.AreEquivalent(StType.DateTimeSince2000))
            {
                if (!environment.IsSystemCurrentUnit.GetValueOrDefault(false))
                {
                    if (parent.InnerNode is VariableStatement { Type: not DeclarationType.Local })
                    {
                        var error = String.Format(Resources.ProgramError_VariableTypeIsNotSupportedInSignature, type);
                        yield return new ProgramError(d, error, environment.SourceFileId);
                    }
                }
            }
        }

        /// <summary>
        /// Maps each literal kind to the types it may initialize: time and date-time literals also
        /// fit any numeric type, unsigned integer literals fit any numeric type, floats only Real,
        /// booleans only Bool, and any other expression is rejected.
        /// </summary>
        private static bool IsLiteralOfType(StType type, IExpression exp)
        {
            return exp switch
            {
                TimeValueExpression => type == StType.Time || type.AreEquivalent(StType.AnyNumber),
                DateTimeValueExpression => type.AreEquivalent(StType.DateTimeSince2000) ||
                                           type.AreEquivalent(StType.AnyNumber),
                LiteralExpression<uint> => type.AreEquivalent(StType.AnyNumber),
                LiteralExpression<float> => type == StType.Real,
                LiteralExpression<bool> => type == StType.Bool,
                _ => false
            };
        }

        private static IEnumerable<ProgramError> AnalyzeArrayDeclaration(ArrayDeclarationStatement ad,
            ProgramEnvironment environment, SyntaxNode parent)
        {
            var type = StType.TryGetDefaultTypes(ad.TypeStatement.Type);

            // An unknown element type is reported, yet the remaining checks still run.
            if (type == StType.Undefined)
            {
                var error = string.Format(Resources.ProgramError_UnknownType, ad.TypeStatement.Type);
                yield return new ProgramError(ad, error, environment.SourceFileId);
            }

            // Unlike plain declarations, arrays get no exemption for the system unit here.
            if ((type == StType.Time || type == StType.DateTimeSince2000) &&
                parent.InnerNode is VariableStatement { Type: not DeclarationType.Local })
            {
                yield return new ProgramError(ad,
                    String.Format(Resources.ProgramError_VariableTypeIsNotSupportedInSignature, type),
                    environment.SourceFileId);
            }

            if (ad.Dimensions.Count() > 1)
            {
                yield return new ProgramError(ad, Resources.ProgramError_ArrayHaveOnlyOneDimension,
                    environment.SourceFileId);
            }

            foreach (var dimension in ad.Dimensions)
            {
                // End must exceed Start, so [0..9] passes while [5..5] and [9..0] are reported; an
                // end of 32768 or more is also reported, so [0..40000] fails.
                if (dimension.End <= dimension.Start)
                {
                    yield return new ProgramError(ad, Resources.ProgramError_LeftIsNotLowerThenRightInRange,
                        environment.SourceFileId);
                }

                if (dimension.End >= 32768)
                {
                    yield return new ProgramError(ad, Resources.ProgramError_WrongArrayDeclaration,
                        environment.SourceFileId);
                }
            }

            if (ad.DefaultValue == null)
            {
                yield break;
            }

            // An empty initializer also fails the length check below whenever the bounds give a
            // positive count, yielding two errors.
            if (ad.DefaultValue.Children.IsEmpty())
            {
                yield return new ProgramError(ad.DefaultValue, Resources.ProgramError_DefaultValueArrayIsEmpty,
                    environment.SourceFileId);
            }

            // The count sums each dimension's length, so [1..10] needs exactly ten values; both
            // too few and too many are reported.
            var elementCount = ad.Dimensions.Sum(d => d.End - d.Start + 1);
            if (ad.DefaultValue.Children.Count() != elementCount)
            {
                yield return new ProgramError(ad.DefaultValue, Resources.ProgramError_DefaultValueExceedsLengthOfArray,
                    environment.SourceFileId);
            }

            // Each element that is not a fitting literal gets its own error placed at that
            // element.
            foreach (var expression in ad.DefaultValue.Children.Where(d => !IsLiteralOfType(type, d)))
            {
                var error = string.Format(Resources.ProgramError_DefaultValueMustBeLiteralOfType, type);
                yield return new ProgramError(expression, error, environment.SourceFileId);
            }
        }
    }
}
