/*
 * Holds one variable occurrence: its name and type, plus where it sits as start offset, length,
 * line, column and owning file id. One internal constructor takes explicit coordinates, for
 * symbols that cover only part of an element. The other copies all four coordinates from a code
 * element. Values are fixed at construction.
 */
using StParser;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols
{
    public class VariableSymbol : IVariableSymbol
    {
        internal VariableSymbol(string variableName, StType variableType, int offset, int length, int line, int column, string sourceFile)
        {
            Offset = offset;
            Length = length;
            Line = line;
            Column = column;
            ParentSourceFileId = sourceFile;
            VariableName = variableName;
            VariableType = variableType;
        }

        internal VariableSymbol(string variableName, StType variableType, ICodeElement element, string sourceFile)
        {
            Offset = element.Offset;
            Length = element.Length;
            Line = element.Line;
            Column = element.Column;
            ParentSourceFileId = sourceFile;
            VariableName = variableName;
            VariableType = variableType;
        }

        /// <summary>
        /// The label text is fixed; only the name and type vary.
        /// </summary>
        public string Description => $"local variable {VariableName}: {VariableType}";

        public string VariableName { get; }

        public StType VariableType { get; }

        public int Offset { get; }

        public int Length { get; }

        public int Line { get; }

        public int Column { get; }

        public string ParentSourceFileId { get; }
    }
}
