/*
 * Value object holding the compiled instruction list and the index of the first operation of the
 * program body. Equality compares that index and then each operation in list order.
 */
using System.Collections.Generic;
using DomainTemplates;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    public class ProgramOperations :
        ValueObject<ProgramOperations>
    {
        public IReadOnlyList<Operation> Operations { get; }

        /// <summary>
        /// An index into Operations at which the program body begins.
        /// </summary>
        public int FirstProgramBodyOperationIndex { get; }

        public ProgramOperations(IReadOnlyList<Operation> operations, int firstProgramBodyOperationIndex)
        {
            Operations = operations;
            FirstProgramBodyOperationIndex = firstProgramBodyOperationIndex;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return FirstProgramBodyOperationIndex;

            foreach (Operation operation in Operations)
            {
                yield return operation;
            }
        }
    }
}
