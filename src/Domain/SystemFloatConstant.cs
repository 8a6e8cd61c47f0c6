/*
 * Real-typed named constant holding a float. Equality compares only the name, so same-named
 * constants with different values are equal.
 */
using System.Collections.Generic;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain;

public sealed class SystemFloatConstant : SystemConstant
{
    public SystemFloatConstant(string name, float value) : base(name)
    {
        Value = value;
    }

    protected override IEnumerable<object> GetEqualityAttributes()
    {
        yield return Name;
    }

    public override StType Type => StType.Real;
    public float Value { get; }
}
