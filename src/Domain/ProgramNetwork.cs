/*
 * Network number value. The constructor throws CompilationException above 65535, while
 * default(ProgramNetwork) has number 0 without passing through it.
 */
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Properties;

namespace Jalmenex.STLanguage.Domain;

public readonly record struct ProgramNetwork
{
    public int Number { get; }

    public ProgramNetwork(int number)
    {
        if (number > 65535)
        {
            throw new CompilationException(Resources.CompilerError_TooManyNetworksHaveBeenAllocated);
        }

        Number = number;
    }
}
