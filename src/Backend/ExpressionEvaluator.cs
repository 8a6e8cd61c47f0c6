/*
 * Turns a constant literal expression into its runtime value for the requested type, recursing
 * through NOT; a null expression yields null and any other expression kind throws
 * NotSupportedException.
 */
using StParser.Expressions;
using System;
using StParser.Types;
using System.Linq;

namespace Jalmenex.STLanguage.Backend
{
    internal static class ExpressionEvaluator
    {
        public static object Evaluate(IExpression expression, StType type)
        {
            // An integer becomes a float only when the target is Real, so value 3 with Real gives
            // 3.0f; NOT yields null when its first child does not evaluate to a bool.
            return expression switch
            {
                IntegerExpression i => type == StType.Real
                    ? (object)Convert.ToSingle(i.Value)
                    : i.Value,
                FloatExpression f => f.Value,
                BooleanExpression b => b.Value,
                NotExpression n => Evaluate(n.Children.FirstOrDefault(), type) is bool b ? !b : null,
                TimeValueExpression t => t.Value,
                DateTimeValueExpression d => d.Value,
                _ => expression == null
                    ? null
                    : throw new NotSupportedException(expression.ToString())
            };
        }
    }
}
