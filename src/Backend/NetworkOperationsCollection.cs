/*
 * Builds up a network's operations while tracking stack use and code offset. Each Add appends an
 * operation, shifts the running stack delta by its movement and advances the offset by its size.
 * Continue and exit operations go into the lists of the innermost open loop, which CloseCycleScope
 * pops and returns, so loop scopes must be opened and closed in nested order. Return operations
 * are kept in one list for the whole network.
 */
using System;
using System.Collections.Generic;
using Jalmenex.STLanguage.Domain.Compilation.Operations;

namespace Jalmenex.STLanguage.Backend
{
    public class NetworkOperationsCollection
    {
        private int _stackDelta;
        private int _maxStackDelta;
        private readonly int _initialStackSize;
        private readonly List<Operation> _operations = new ();
        private readonly Stack<List<PostfixOperation>> _continueOperations = new ();
        private readonly Stack<List<PostfixOperation> > _exitOperations = new ();
        private readonly List<PostfixOperation> _returnOperations = new ();

        internal NetworkOperationsCollection(int initialStackDelta, int initialStackSize)
        {
            _stackDelta = initialStackDelta;
            _initialStackSize = initialStackSize;
        }

        public int StackDelta
        {
            get => _stackDelta;
            // Every delta change goes through this setter so the peak rises when the delta climbs;
            // the constructor writes the field directly instead.
            private set
            {
                _stackDelta = value;
                if (_stackDelta > _maxStackDelta)
                {
                    _maxStackDelta = _stackDelta;
                }
            }
        }

        public UInt16 LastOpOffset { get; private set; } = 0;
        /// <summary>
        /// Highest value the running delta (which begins at initialStackDelta) reaches after an add,
        /// plus the fixed initial size; the peak starts at zero, not at initialStackDelta.
        /// </summary>
        public int MaxStackDelta => _maxStackDelta + _initialStackSize;

        /// <summary>
        /// Example: initial delta 2 and initial size 4; an operation moving +3 makes the delta 5
        /// and the peak 5, so MaxStackDelta reports 9.
        /// </summary>
        public void Add(Operation operation)
        {
            _operations.Add(operation);
            this.StackDelta += operation.StackMovement;
            this.LastOpOffset += operation.Size;
        }

        public void AddStackDelta(int usedSackCellCount) => StackDelta += usedSackCellCount;

        /// <summary>
        /// Needs an open loop scope: with none, Peek on the empty stack throws
        /// InvalidOperationException.
        /// </summary>
        public void AddContinueUsageInScope(PostfixOperation operation)
        {
            this._continueOperations.Peek().Add(operation);
        }

        public void AddExitUsageInScope(PostfixOperation operation)
        {

            this._exitOperations.Peek().Add(operation);
        }

        public void AddReturnUsageInScope(PostfixOperation operation)
        {
            this._returnOperations.Add(operation);
        }

        public void OpenCycleScope()
        {
            this._continueOperations.Push(new List<PostfixOperation>());
            this._exitOperations.Push(new List<PostfixOperation>());
        }

        public (IReadOnlyList<PostfixOperation> continueOps, IReadOnlyList<PostfixOperation> exitOps) CloseCycleScope()
        {
            return (this._continueOperations.Pop(), this._exitOperations.Pop());
        }

        public IReadOnlyList<PostfixOperation> ReturnOperations => _returnOperations;
        public IReadOnlyList<Operation> Operations => _operations;
    }
}
