/*
 * Decides whether a compilation unit is a well-formed function block declaration by chaining
 * checks with &&, so the first failing check ends the evaluation. The unit needs a valid name, a
 * function block declaration and no function declaration, and at least one output and one input.
 * Its global variables must also meet rules on type, name uniqueness, default values and array
 * bounds.
 */
using System.Linq;
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Analyzers;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using StParser.Expressions;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain
{
    public class FunctionBlockDeclarationValidSpecification : ISpecification<CompilationUnit>
    {
        private const int MaxArrayElementIndex = 32767;
        
        public bool IsSatisfied(CompilationUnit entity)
        {
            return AnalizerHelper.IsIdentifierValid(entity.Name) &&
                   entity.ContainsFunctionBlockDeclarationSymbol() &&
                   !entity.ContainsFunctionDeclarationSymbol() &&
                   entity.Outputs.Count > 0 && entity.Outputs.All(item => IsOfValidType(item.Type) && AnalizerHelper.IsIdentifierValid(item.Name)) &&
                   entity.Inputs.Count > 0 && entity.Inputs.All(item => IsOfValidType(item.Type) && AnalizerHelper.IsIdentifierValid(item.Name)) &&
                   entity.GlobalVariables.All(l => IsLocalVariableTypeValid(l, entity.Environment) && AnalizerHelper.IsIdentifierValid(l.Name)) &&
                   !entity.GlobalVariables.GroupBy(gv => gv.Name.ToLowerInvariant()).Any(group => group.Count() > 1) &&
                   entity.GlobalVariables.OfType<IVariableWithDefaultValue>().All(v => IsDefaultValueAllowed(v.DefaultValue)) &&
                   entity.GlobalVariables.Select(item => item.Type).OfType<ArrayType>().All(IsArrayTypeDeclarationValid);
        }

        private static bool IsDefaultValueAllowed(IExpression defaultValue) => defaultValue switch
        {
            ArrayDefaultValueExpression array => array.DefaultExpressions.All(IsDefaultValueAllowed),
            IntegerExpression _ => true,
            FloatExpression _ => true,
            BooleanExpression _ => true,
            InvalidExpression _ => true,
            TimeValueExpression _ => true,
            DateTimeValueExpression _ => true,
            null => true,
            _ => false
        };

        /// <summary>
        /// A global may also be a function block instance when the environment has a template of
        /// that name. For arrays, only the element type is checked here; the bounds are checked by
        /// the last clause of IsSatisfied. A null type matches no arm and throws
        /// SwitchExpressionException.
        /// </summary>
        private static bool IsLocalVariableTypeValid(Variable variable, ProgramEnvironment environment) => variable.Type switch
        {
            ArrayType array => StType.IsDefaultType(array.ElementType),
            not null => StType.IsDefaultType(variable.Type) || environment.GetFunctionBlockTemplate(variable.Type.Name) != null
        };

        private static bool IsOfValidType(StType type) => type switch
        {
            ArrayType array => IsArrayTypeDeclarationValid(array),
            not null => StType.IsDefaultType(type)
        };

        /// <summary>
        /// Only one dimension is allowed. [0..32767] passes, while [1..1], [-1..5] and [0..32768]
        /// fail.
        /// </summary>
        private static bool IsArrayTypeDeclarationValid(ArrayType type) => StType.IsDefaultType(type.ElementType) && type.Ranges.Count == 1 && type.Ranges.First() is var range && range.Start >= 0 && range.End > range.Start && range.End <= MaxArrayElementIndex;
    }
}
