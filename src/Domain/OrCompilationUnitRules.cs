/*
 * Combines several rule checkers so that at most one error is reported: the first error produced
 * by the rules in their given order. Because the sequence is lazy, rules after the first failing
 * one are never run.
 */
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain.Compilation;
using StParser;

namespace Jalmenex.STLanguage.Domain;

internal sealed class OrCompilationUnitRules : IEnforceCompilationUnitRules
{
    private readonly IReadOnlyCollection<IEnforceCompilationUnitRules> _rules;
    
    public OrCompilationUnitRules(params IEnforceCompilationUnitRules[] rules)
    {
        _rules = rules;
    }
    
    public IEnumerable<ProgramError> EnforceTo(CompilationUnit unit)
    {
        ProgramError error = default;

        var rulesErrorEnumerable = _rules
            .SelectMany(item => item.EnforceTo(unit));

        error = rulesErrorEnumerable
            .FirstOrDefault();

        if(error != default)
            yield return error;
    }
}
