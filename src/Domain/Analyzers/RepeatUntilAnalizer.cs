/*
 * Takes every check from ConditionalCycleAnalizer, applied to RepeatStatement nodes.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using StParser.Statements;
    public class RepeatUntilAnalizer: ConditionalCycleAnalizer<RepeatStatement>
    {
    }
}
