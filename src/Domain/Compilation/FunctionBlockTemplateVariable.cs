/*
 * Represents one plain variable of a function block template: a local variable with a position
 * index inside the block. It is built from a parsed declaration and compared by value, including
 * that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class FunctionBlockTemplateVariable : LocalVariable
    {
        public int Index { get; }

        public FunctionBlockTemplateVariable(string name, StType type, IExpression defaultValue, int index, string? description = null)
            : base(name, type, defaultValue, description)
        {
            // Indexes outside 0 to 524272 inclusive are rejected.
            if (index < 0 || index > 524272)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            Index = index;
        }

        /// <summary>
        /// Array declarations become an ArrayType built from the element type and the declared
        /// dimensions; any other declaration uses StType.Create on its type. A null statement
        /// throws before any other work.
        /// </summary>
        internal static FunctionBlockTemplateVariable FromDeclarationStatement(DeclarationStatement? statement, string variableName, int index)
        {
            return statement switch
            {
                null => throw new ArgumentNullException(nameof(statement)),
                ArrayDeclarationStatement item => new FunctionBlockTemplateVariable(variableName, new ArrayType(StType.TryGetDefaultTypes(item.TypeStatement.Type), item.Dimensions), item.DefaultValue, index, Variable.DescriptionFromStatement(statement.DocumentationStatements)),
                _ => new FunctionBlockTemplateVariable(variableName, StType.Create(statement.TypeStatement.Type), statement.DefaultValue, index, Variable.DescriptionFromStatement(statement.DocumentationStatements))
            };
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            // Appends Index, so two variables that are equal in everything but index are unequal.
            return base.GetEqualityAttributes().Concat(Enumerable.Repeat<object>(Index, 1));
        }
    }
}
