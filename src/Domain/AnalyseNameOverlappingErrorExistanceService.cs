/*
 * Reports duplicate compilation unit names as program errors. Analyse compares a whole set of
 * units by name, ignoring case. AnalyseUnit instead asks the injected specification about a single
 * unit. Both attach the error built by CreateOverlapedNameError, and only when the unit's error
 * list does not already contain an equal one.
 */
using System.Collections.Generic;
using System.Linq;
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Analyzers;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.Properties;
using StParser;

namespace Jalmenex.STLanguage.Domain
{
    public class AnalyseNameOverlappingErrorExistanceService : IAnalyseNameOverlappingErrorExistanceService
    {
        private readonly ISpecification<CompilationUnit> _uniqueNameSpecification;

        public AnalyseNameOverlappingErrorExistanceService(ISpecification<CompilationUnit> uniqueNameSpecification) => _uniqueNameSpecification = uniqueNameSpecification;

        public void Analyse(IEnumerable<CompilationUnit> units)
        {
            // Grouping on the lower-invariant name makes "Foo" and "FOO" collide. Every unit in a
            // group of two or more is flagged, including the first one.
            var overlappedList = units
                .GroupBy(item => item.Name.ToLowerInvariant())
                .Where(item => item.Count() > 1)
                .SelectMany(item => item);

            foreach (var item in overlappedList)
            {
                var toAdd = CreateOverlapedNameError(item);
                // System units get no error but still count toward a collision, so a user unit
                // that shares a system unit's name is still flagged.
                if (item.Errors.Contains(toAdd) == false && item.IsSystem == false)
                    item.AddErrors(new[] {toAdd});
            }
        }

        public void AnalyseUnit(CompilationUnit unit)
        {
            // Unlike Analyse, this path adds the error to system units too.
            if (_uniqueNameSpecification.IsSatisfied(unit))
                return;
            
            var toAdd = CreateOverlapedNameError(unit);
            if (unit.Errors.Contains(toAdd) == false)
                unit.AddErrors(new[] {toAdd});
        }

        private static ProgramError CreateOverlapedNameError(CompilationUnit unit)
        {
            var declaration = unit.Symbols.FirstOrDefault(item => item is FunctionDeclarationSymbol || item is FunctionBlockDeclarationSymbol);
            var message = string.Format(Resources.ProgramError_FunctionIsAlreadyDeclared, unit.Name);
            // If the unit has no function or function block declaration, the error is anchored to
            // an empty Unspecified token.
            var element = (ICodeElement?) declaration ?? new Token(0, 1, 1, "", TokenType.Unspecified);
            return new ProgramError(element, message, unit.SourceFileId);
        }
    }
}
