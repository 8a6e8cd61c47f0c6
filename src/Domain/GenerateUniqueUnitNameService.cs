/*
 * Produces starter source text for a new function or function block whose default name does not
 * clash with existing units. Positive numeric suffixes that follow the pattern word anywhere in an
 * existing name, ignoring case, are collected, de-duplicated and sorted. The lowest free number then
 * replaces the "1" suffix in the resource template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jalmenex.STLanguage.Properties;

namespace Jalmenex.STLanguage.Domain;

public sealed class GenerateUniqueUnitNameService : IGenerateCodeElementSourceService
{
    private const string FunctionPattern = "function";
    private const string FunctionBlockPattern = "functionblock";

    public string GenerateFunctionSourceCode(IEnumerable<string> existingNames) =>
        GenerateCodeElementSource(existingNames, FunctionPattern, Resources.FunctionSourceCode);
    
    public string GenerateFunctionBlockSourceCode(IEnumerable<string> existingNames) =>
        GenerateCodeElementSource(existingNames, FunctionBlockPattern, Resources.FunctionBlockSourceCode);

    private static string GenerateCodeElementSource(IEnumerable<string> unitNames, string codeElementPattern,
        string defaultSourceCode)
    {
        var currentIndexes = unitNames
            .Select(f => Regex.Match(f, "(?i)" + codeElementPattern + @"(\d+)"))
            .Where(m => m.Success)
            .Select(m => m.Groups[1])
            .Select(g => int.Parse(g.Value))
            .Where(n => n > 0)
            .Distinct()
            .OrderBy(n => n)
            .ToArray();

        if (!currentIndexes.Any())
            return defaultSourceCode;

        var lowestAvailableIndex = SelectLowestIndex(currentIndexes);
        // Replace is ordinal and case-sensitive, so only the lowercase pattern followed by 1 in
        // the template is renumbered.
        return defaultSourceCode
            .Replace(codeElementPattern + "1", $"{codeElementPattern}{lowestAvailableIndex}");
    }

    /// <summary>
    /// Returns the first gap in the sorted list, or one past its end. For example, [1,2,4] stops at
    /// i=2 and returns 2+1=3, [2,3] returns 1, and [1,2] returns 3.
    /// </summary>
    private static int SelectLowestIndex(IReadOnlyList<int> currentIndexes)
    {
        for (var i = 0; i < currentIndexes.Count; i++)
            if (i + 1 != currentIndexes[i])
                return i == 0 ? 1 : currentIndexes[i - 1] + 1;

        return currentIndexes[^1] + 1;
    }
}
