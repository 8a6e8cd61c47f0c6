/*
 * Bundles the result of compiling one network: the network itself, its operations, a maximum stack
 * size and a source file, which may be null. Only this assembly can construct it.
 */
using Jalmenex.STLanguage.Domain.Compilation.Operations;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public record IndependentNetwork
    {
        public ProgramNetwork ProgramNetwork { get; }
        public ProgramOperations Operations { get; }
        public int MaxStackSize { get; }
        public string? SourceFile { get; }

        internal IndependentNetwork(ProgramNetwork network, ProgramOperations operations, int maxStackSize, string? sourceFile)
        {
            ProgramNetwork = network;
            Operations = operations;
            MaxStackSize = maxStackSize;
            SourceFile = sourceFile;
        }
    }
}
