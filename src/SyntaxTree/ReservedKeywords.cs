/*
 * Answers whether an identifier clashes with a reserved word. Every predefined inline function
 * name and a fixed list of type names, section keywords and edge and enable names are loaded once
 * into a set. That set is built when the class is first used, so the function list is read only at
 * that time. Lookup ignores case under the invariant culture, so "real" and "Real" are both
 * reserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.SyntaxTree;

internal static class ReservedKeyWords
{
    private static readonly HashSet<string> _keywords = new(GetReservedWords(), StringComparer.InvariantCultureIgnoreCase);

    public static bool IsReserved(string value)
        => _keywords.Contains(value);

    private static IEnumerable<string> GetReservedWords()
        => PredefinedInlineFunctionsManager.PredefinedFunctions
            .Select(item => item.Name)
            .Concat(
            [
                "UDINT", "REAL", "BOOL", "WSTRING", "LWORD", "DWORD", "WORD", "STRING", "DT", "DATE_AND_TIME", "TOD",
                "TIME_OF_DAY", "DATE", "TIME", "LREAL", "ULINT", "UINT", "USINT", "DINT", "LINT", "SINT",
                "VAR_OUTPUT", "NON_RETAIN", "RETAIN", "VAR_CONFIG", "VAR_TEMP", "VAR_ACCESS", "VAR_GLOBAL",
                "VAR_EXTERNAL", "VAR_IN_OUT", "FUNCTION_BLOCK", "END_FUNCTION_BLOCK", "WITH", "AT", "ON", "TASK",
                "RESOURCE", "END_RESOURCE", "CONFIGURATION", "END_CONFIGURATION", "ACTION", "END_ACTION", "TYPE",
                "END_TYPE", "TRANSITION", "FROM", "TO", "END_TRANSITION", "STRUCT", "END_STRUCT", "STEP", "INITIAL_STEP",
                "END_STEP", "READ_WRITE", "READ_ONLY", "ENO", "EN", "F_EDGE", "R_EDGE",
            ]);
}
