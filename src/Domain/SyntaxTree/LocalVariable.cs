/*
 * Local variable with an optional default-value expression. It is built from declaration
 * statements and can produce its runtime default as a plain object. The default comes from the
 * literal expression when one is given, otherwise from a zero value chosen by the declared type.
 * Equality adds the default expression to the base attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree;

public class LocalVariable : Variable, IVariableWithDefaultValue
{
    public LocalVariable(string name, StType type, IExpression defaultValue, string description = null) : base(name, type, VariableScope.Local, description)
    {
        DefaultValue = defaultValue;
    }

    public IExpression DefaultValue { get; }

    /// <summary>
    /// Array declarations take the element type from TryGetDefaultTypes alone and the dimensions
    /// from the statement. Other declarations go through TypeFromName, which keeps unknown type names. A
    /// null statement throws ArgumentNullException.
    /// </summary>
    internal static LocalVariable FromDeclarationStatement(DeclarationStatement statement,
        string variableName) =>
        statement switch
        {
            ArrayDeclarationStatement arrayStatement => new LocalVariable(
                variableName,
                new ArrayType(
                    StType.TryGetDefaultTypes(arrayStatement.TypeStatement.Type),
                    arrayStatement.Dimensions),
                arrayStatement.DefaultValue),
            
            not null => new LocalVariable(
                variableName,
                TypeFromName(statement.TypeStatement.Type),
                statement.DefaultValue),

            _ => throw new ArgumentNullException(nameof(statement))
        };

    public object GetVariableDefaultValue()
    {
        object GetDefaultArrayValue(IExpression arrayExpression) =>
            arrayExpression.Children.Select(GetDefaultValueByExpression).ToArray();

        // Only the five literal expression kinds are accepted; any other expression throws
        // NotSupportedException.
        object GetDefaultValueByExpression(IExpression expression) => expression switch
        {
            BooleanExpression e       => e.Value,
            DateTimeValueExpression e => e.Value,
            FloatExpression e         => e.Value,
            IntegerExpression e       => e.Value,
            TimeValueExpression e     => e.Value,
            _                         => throw new NotSupportedException()
        };

        object CreateDefaultValue() => Type switch
        {
            ArrayType arrayType => CreateDefaultArrayValue(arrayType),
            _                   => CreateDefaultValueByType(Type)
        };

        // The same type default is repeated GetLength() times, so an Int array of length 3 becomes
        // an object array of three 0U values.
        object CreateDefaultArrayValue(ArrayType arrayType) =>
            Enumerable.Repeat(
                    CreateDefaultValueByType(arrayType.ElementType), arrayType.GetLength())
                .ToArray();

        // Integer-like, time and date types default to the unsigned 0U, Real to 0F and Bool to
        // false; any other type throws NotSupportedException.
        object CreateDefaultValueByType(StType type) => type switch
        {
            _ when type == StType.Bool           => false,
            _ when type == StType.Int            => 0U,
            _ when type == StType.Real           => 0F,
            _ when type == StType.Time           => 0U,
            _ when type == StType.DateTimeSince2000 => 0U,
            _ when type == StType.AnyNumber      => 0U,
            _                                    => throw new NotSupportedException()
        };

        // An array default expression yields an object array of its children's values, and each
        // child must itself be a literal.
        return DefaultValue switch
        {
            { } e => e is ArrayDefaultValueExpression arrayE ? GetDefaultArrayValue(arrayE) : GetDefaultValueByExpression(DefaultValue),
            _        => CreateDefaultValue()
        };
    }

    protected override IEnumerable<object> GetEqualityAttributes()
    {
        return base.GetEqualityAttributes().Concat(Enumerable.Repeat(DefaultValue, 1));
    }

    /// <summary>
    /// Returns the built-in type for a known name, otherwise a new StType wrapping the raw name
    /// instead of Undefined.
    /// </summary>
    private static StType TypeFromName(string type)
    {
        var result = StType.TryGetDefaultTypes(type);
        return result switch
        {
            _ when result != StType.Undefined => result,
            _                                 => new StType(type)
        };
    }
}
