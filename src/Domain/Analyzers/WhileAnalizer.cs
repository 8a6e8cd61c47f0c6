/*
 * Applies the shared conditional-cycle checks to WhileStatement nodes unchanged.
 */
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class WhileAnalizer : ConditionalCycleAnalizer<WhileStatement>
    {
    }
}
