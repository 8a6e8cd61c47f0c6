/*
 * Flags each function block instance in a unit whose chain of nested function block instances goes
 * deeper than the allowed limit, which defaults to 8. Verify follows each instance's type through
 * the unit repository and raises the level by one per step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using StParser;

namespace Jalmenex.STLanguage.Domain
{
    internal class DetectInvalidFbInvocationNestingService : IEnforceCompilationUnitRules
    {
        private readonly IUnitRepository _unitRepository;
        private readonly int _maxFbInvocationNesting;

        public DetectInvalidFbInvocationNestingService(IUnitRepository unitRepository, int maxFbInvocationNesting = 8)
        {
            _unitRepository = unitRepository;
            _maxFbInvocationNesting = maxFbInvocationNesting;
        }

        public IEnumerable<ProgramError> EnforceTo(CompilationUnit unit)
        {
            // Top-level instances start at level 1. With the default limit, a chain of eight
            // nested instances passes and a ninth fails. A cycle also fails once its level passes
            // the limit.
            foreach (var symbol in unit.Symbols.OfType<FunctionBlockInstanceTypeSymbol>().Where(symbol => !Verify(symbol, 1)))
                yield return new ProgramError(symbol, Properties.Resources.FbInvocationNestingExceededAllowedValues, unit.SourceFileId);
        }

        private bool Verify(FunctionBlockInstanceTypeSymbol symbol, int nestingLevel)
        {
            if (nestingLevel > _maxFbInvocationNesting)
                return false;
            
            // A type the repository cannot find yields no units, and All over nothing is true, so
            // unknown types pass.
            return _unitRepository.LoadByName(symbol.Type).All(nestedUnit => nestedUnit.Symbols.OfType<FunctionBlockInstanceTypeSymbol>().All(nestedSymbol => Verify(nestedSymbol, nestingLevel + 1)));
        }
    }
}
