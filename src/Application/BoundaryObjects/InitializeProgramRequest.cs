/*
 * Input for initialising a program: four lists of user source documents, grouped as functions,
 * function blocks, system function blocks and system functions, plus the program environment.
 */
using Jalmenex.STLanguage.Domain;

namespace Jalmenex.STLanguage.Application.BoundaryObjects
{
    public sealed class InitializeProgramRequest
    {
        public IReadOnlyList<UserSourceDocument> Functions { get; }

        public IReadOnlyList<UserSourceDocument> FunctionBlocks { get; }

        public IReadOnlyList<UserSourceDocument> SystemFunctionBlocks { get; }

        public IReadOnlyList<UserSourceDocument> SystemFunctions { get; }

        public ProgramEnvironment ModuleEnvironment { get; }


        /// <summary>
        /// Each sequence is materialised once with ToArray, so lazy queries run here and later
        /// changes to their sources do not reach the request. The environment argument comes before
        /// systemFunctions in the parameter order.
        /// </summary>
        public InitializeProgramRequest(IEnumerable<UserSourceDocument> functions, IEnumerable<UserSourceDocument> functionBlocks,
            IEnumerable<UserSourceDocument> systemFunctionBlocks, ProgramEnvironment moduleEnvironment, IEnumerable<UserSourceDocument> systemFunctions)
        {
            ModuleEnvironment = moduleEnvironment;
            SystemFunctions = systemFunctions.ToArray();
            SystemFunctionBlocks = systemFunctionBlocks.ToArray()!;
            Functions = functions.ToArray()!;
            FunctionBlocks = functionBlocks.ToArray()!;
        }
    }
}
