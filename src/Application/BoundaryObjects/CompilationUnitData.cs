/*
 * Snapshot of a compilation unit's file id, name, pins and global variables, paired with source
 * text, for handing unit details to the output side. Create reads everything except the source
 * text from a CompilationUnit.
 */
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;

namespace Jalmenex.STLanguage.Application.BoundaryObjects
{
    public sealed class CompilationUnitData
    {
        public string SourceFileId { get; }

        public string SourceCode { get; }

        public string Name { get; }

        public IReadOnlyCollection<UnitPin> Inputs { get; }


        public IReadOnlyCollection<UnitPin> Outputs { get; }

        public IReadOnlyCollection<Variable> GlobalVariables { get; }


        public CompilationUnitData(string sourceFileId, string sourceCode, string name, IReadOnlyCollection<UnitPin> inputs, IReadOnlyCollection<UnitPin> outputs, IReadOnlyCollection<Variable> globalVariables)
        {
            SourceFileId = sourceFileId;
            SourceCode = sourceCode;
            Name = name;
            Inputs = inputs;
            Outputs = outputs;
            GlobalVariables = globalVariables;
        }


        /// <summary>
        /// The source text is not taken from the unit; the event handlers pass the code of the
        /// source document loaded for the same file id.
        /// </summary>
        public static CompilationUnitData Create(CompilationUnit unit, string sourceCode)
        {
            return new CompilationUnitData(unit.SourceFileId, sourceCode, unit.Name, unit.Inputs, unit.Outputs, unit.GlobalVariables);
        }
    }
}
