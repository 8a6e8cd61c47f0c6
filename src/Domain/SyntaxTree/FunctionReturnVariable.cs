/*
 * Public variable named for a function's result and typed by the function's return type; equality
 * adds the function to the base variable attributes.
 */
using System.Collections.Generic;
using System.Linq;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree;

public sealed class FunctionReturnVariable : Variable
{
    public FunctionReturnVariable(string variableName, IFunction function) : base(variableName, function.Type, VariableScope.Public)
    {
        Function = function;
    }
    public IFunction Function { get; }

    protected override IEnumerable<object> GetEqualityAttributes()
    {
        return base.GetEqualityAttributes().Concat(Enumerable.Repeat(Function, 1));
    }
}
