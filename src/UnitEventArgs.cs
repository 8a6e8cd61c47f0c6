/*
 * Event data that carries the compilation unit affected by a change.
 */
using System;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage;

public class UnitEventArgs : EventArgs
{
    public UnitEventArgs(CompilationUnit unit)
    {
        Unit = unit;
    }

    public CompilationUnit Unit { get; }
}
