/*
 * Assigns stack offsets to the variables of a function or function block, sizing each type through
 * CalculateStackSizeService. Function variables are laid out backwards from offset 0 and end with
 * an entry for the function's own name, while function block inputs and outputs are laid out
 * forwards from 0.
 */
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;

namespace Jalmenex.STLanguage.Domain;

public sealed class AllocateVariablesToStackService
{
    private readonly CalculateStackSizeService _calculateStackSizeService;

    public AllocateVariablesToStackService(CalculateStackSizeService calculateStackSizeService)
    {
        _calculateStackSizeService = calculateStackSizeService;
    }
    
    public IEnumerable<StackLocatedVariable> AllocateByFunction(IFunction function)
    {
        var allVars = function.Arguments.Concat(function.Locals).ToArray();
        // At least one argument or local is required, since the last one is read first and placed
        // at offset 0.
        yield return new StackLocatedVariable(allVars[^1].Name, 0);

        var lastPosition = 0;
        // Each offset is the previous one plus the size of the variable after it; e.g. sizes a=2,
        // b=4, c=1 give c at 0, b at 1, a at 5, and the function-name entry at 7.
        for (var i = allVars.Length - 2; i >= 0; i--)
        {
            var nextPosition = _calculateStackSizeService.CalculateByType(allVars[i + 1].Type) + lastPosition;
            yield return new StackLocatedVariable(allVars[i].Name, nextPosition);

            lastPosition = nextPosition;
        }
        
        yield return new StackLocatedVariable(function.GetNameWithoutNamespace(), _calculateStackSizeService.CalculateByType(allVars[0].Type) + lastPosition);
    }

    public IEnumerable<StackLocatedVariable> AllocateByFunctionBlock(FunctionBlockTemplate functionBlock)
    {
        var lastStackPosition = 0;
        foreach (var variable in functionBlock.InputVariables.Concat(functionBlock.OutputVariables))
        {
            yield return new StackLocatedVariable(variable.Name, lastStackPosition);
            lastStackPosition = _calculateStackSizeService.CalculateByType(variable.Type) + lastStackPosition;
        }
    }
}
