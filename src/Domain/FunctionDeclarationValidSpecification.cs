/*
 * Decides whether a compilation unit is a well-formed function declaration. It must hold a
 * function declaration and no function block declaration, and have a valid name and at least one
 * output. Every input and output needs a valid name and either a default type or a single-range
 * array type.
 */
using System.Linq;
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Analyzers;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain
{
    public class FunctionDeclarationValidSpecification : ISpecification<CompilationUnit>
    {
        const int MaxArrayElementIndex = 32767;

        public bool IsSatisfied(CompilationUnit entity)
        {
            return entity.ContainsFunctionDeclarationSymbol() &&
                   !entity.ContainsFunctionBlockDeclarationSymbol() &&
                   AnalizerHelper.IsIdentifierValid(entity.Name) &&
                   entity.Outputs.Count > 0 &&
                   entity.Outputs.All(item => IsOfValidType(item.Type) && AnalizerHelper.IsIdentifierValid(item.Name)) &&
                   entity.Inputs.All(item => IsOfValidType(item.Type) && AnalizerHelper.IsIdentifierValid(item.Name));
        }

        private static bool IsOfValidType(StType type) => type switch
        {
            ArrayType array => IsArrayTypeDeclarationValid(array),
            not null => StType.IsDefaultType(type)
        };
        
        /// <summary>
        /// Same bounds as for function blocks: the start must be at least 0, the end above the
        /// start and at most 32767.
        /// </summary>
        private static bool IsArrayTypeDeclarationValid(ArrayType type) => StType.IsDefaultType(type.ElementType) && type.Ranges.Count == 1 && type.Ranges.First() is var range && range.Start >= 0 && range.End > range.Start && range.End <= MaxArrayElementIndex;
    }
}
