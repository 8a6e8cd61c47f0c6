/*
 * Event data for a replaced unit: Unit holds the new unit, OldUnit the previous one, and
 * IsNameChanged tells whether the rename flag was set.
 */
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage;

public class UnitUpdateEventArgs : UnitEventArgs
{
    public UnitUpdateEventArgs(CompilationUnit unit, CompilationUnit oldUnit, bool isNameChanged) : base(unit)
    {
        OldUnit = oldUnit;
        IsNameChanged = isNameChanged;
    }

    public CompilationUnit OldUnit { get; }

    public bool IsNameChanged { get; }
}
