/*
 * Reports at most one recursion error for a compilation unit by searching its references among all
 * other units from the repository. Functions are followed through function invocation symbols and
 * function blocks through function block instance symbols, each matched by case-insensitive name.
 * The search is depth first: a unit is checked for a direct reference to the unit under test, then
 * each referenced unit is searched in turn, and the first error found is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.Properties;
using StParser;

namespace Jalmenex.STLanguage.Domain
{
    internal class DetectRecursionService : IEnforceCompilationUnitRules
    {
        private readonly IUnitRepository _unitsRepo;

        public DetectRecursionService(IUnitRepository unitsRepo) => _unitsRepo = unitsRepo;

        public IEnumerable<ProgramError> EnforceTo(CompilationUnit current)
        {
            // The current unit is excluded from the candidates, so a reference back to it is
            // caught only by the direct check at each level.
            var result = FindRecursionInUnit(current, current, _unitsRepo.LoadAll().Where(u => !Equals(u, current)));
            if (result != null)
                yield return result;
        }

        private static ProgramError FindRecursionInUnit(CompilationUnit unitToCheck, CompilationUnit currentUnit, IEnumerable<CompilationUnit> otherUnits) =>
                unitToCheck.Type switch
                {
                    UnitType.Function => FindRecursionOfFunction(unitToCheck, currentUnit, otherUnits),
                    UnitType.FunctionBlock => FindRecursionOfFunctionBlock(currentUnit, currentUnit, otherUnits),
                    _ => throw new InvalidOperationException()
                };

        private static ProgramError FindRecursionOfFunctionBlock(CompilationUnit unitToCheck, CompilationUnit currentUnit, IEnumerable<CompilationUnit> otherUnits)
        {
            // find in itself
            var fbs = currentUnit.Symbols.OfType<FunctionBlockInstanceTypeSymbol>();
            var self = fbs.FirstOrDefault(d => d.Type.Equals(unitToCheck.Name, StringComparison.OrdinalIgnoreCase));
            if (self != null)
            {
                // The error points at the instance that refers back, in the unit where it was
                // found, which may differ from the unit under test.
                var message = string.Format(Resources.ProgramError_FunctionBlockRecursion, unitToCheck.Name);
                return new ProgramError(self, message, currentUnit.SourceFileId);   
            }
            
            foreach (var declaration in fbs)
            {
                var unit = otherUnits.FirstOrDefault(u => u.Name.Equals(declaration.Type, StringComparison.OrdinalIgnoreCase));
                if (unit != null)
                {
                    // Each level drops the unit it is leaving from the candidates. A cycle that
                    // does not include the unit under test therefore ends instead of looping. For
                    // example, with A referring to B, B to C and C to B, C can no longer reach B.
                    var found = FindRecursionOfFunctionBlock(unitToCheck, unit, otherUnits.Where(u => u != currentUnit));
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        private static ProgramError FindRecursionOfFunction(CompilationUnit unitToCheck, CompilationUnit currentUnit, IEnumerable<CompilationUnit> otherUnits)
        {
            // find in itself
            var invocations = currentUnit.Symbols.OfType<FunctionInvocationSymbol>();
            var self = invocations.FirstOrDefault(i => IsInvocationOfUnit(i, unitToCheck));
            if (self != null)
            {
                var message = string.Format(Resources.ProgramError_FunctionRecursion, unitToCheck.Name);
                return new ProgramError(self, message, currentUnit.SourceFileId);   
            }
            
            foreach (var invocation in invocations)
            {
                // For each invocation, only the first unit whose name matches the invoked function
                // is followed.
                var unit = otherUnits.FirstOrDefault(u => IsInvocationOfUnit(invocation, u));
                if (unit != null)
                {
                    var found = FindRecursionOfFunction(unitToCheck, unit, otherUnits.Where(u => u != currentUnit));
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        private static bool IsInvocationOfUnit(FunctionInvocationSymbol invocation, CompilationUnit unit) => invocation.Function.Name.Equals(unit.Name, StringComparison.OrdinalIgnoreCase);
    }
}
