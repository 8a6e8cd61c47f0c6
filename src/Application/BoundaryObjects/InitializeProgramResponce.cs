/*
 * Reply to program initialisation carrying three lists for functions and three for function
 * blocks: source file ids, documentation and pin sets. The constructor keeps each list in the
 * order it was given.
 */
using Jalmenex.STLanguage.Domain.Documentation;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Application.BoundaryObjects
{
    public sealed class InitializeProgramResponce
    {
        public IReadOnlyList<string> FunctionSourceFileIds { get; }

        public IReadOnlyList<FunctionDocumentation> FunctionDocumentations { get; }

        public IReadOnlyList<IReadOnlyCollection<UnitPin>> FunctionPins { get; }


        public IReadOnlyList<string> FunctionBlockSourceFileIds { get; }

        public IReadOnlyList<FunctionBlockDocumentation> FunctionBlockDocumentations { get; }

        public IReadOnlyList<IReadOnlyCollection<UnitPin>> FunctionBlockPins { get; }



        /// <summary>
        /// Every sequence is enumerated once into an array, so deferred queries passed in run
        /// during construction and the response stays fixed afterwards. The null-forgiving
        /// operators do not change the values.
        /// </summary>
        public InitializeProgramResponce(IEnumerable<string> functionSourceFileIds, IEnumerable<FunctionDocumentation> functionDocumentations, IEnumerable<IReadOnlyCollection<UnitPin>> functionPins,
            IEnumerable<string> functionBlockSourceFileIds, IEnumerable<FunctionBlockDocumentation> functionBlockDocumentations, IEnumerable<IReadOnlyCollection<UnitPin>> functionBlockPins)
        {
            FunctionPins = functionPins.ToArray()!;
            FunctionBlockPins = functionBlockPins.ToArray()!;

            FunctionSourceFileIds = functionSourceFileIds.ToArray()!;
            FunctionBlockSourceFileIds = functionBlockSourceFileIds.ToArray()!;

            FunctionDocumentations = functionDocumentations.ToArray()!;
            FunctionBlockDocumentations = functionBlockDocumentations.ToArray()!;
        }
    }
}
