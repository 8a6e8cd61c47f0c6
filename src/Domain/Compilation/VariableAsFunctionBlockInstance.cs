/*
 * Variable subtype that always has public scope and carries an integer index checked against a
 * fixed range when it is constructed.
 */
using Jalmenex.STLanguage.Domain.SyntaxTree;
using StParser.Types;
using System;

#pragma warning disable CS8618 // Non-nullable field is uninitialized.

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class VariableAsFunctionBlockInstance : Variable
    {
        public int Index { get; }

        public VariableAsFunctionBlockInstance(string name, StType type, int index)
            : base(name, type, VariableScope.Public)
        {
            // Indices outside 0 to 0x7FFF0 inclusive are rejected.
            if (index < 0 || index > 0x7FFF0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // Index is set only after the check passes, so a constructed instance always has 0 <=
            // Index <= 0x7FFF0.
            Index = index;
        }
    }
}
