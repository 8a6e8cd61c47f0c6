/*
 * Stack of simulator cells that also resolves cells to uint values: constants and call addresses
 * carry their value, while variable and array element cells are looked up by name in a
 * SimulationEnvironment at the moment they are read. Pop, PopValue and Peek on an empty stack
 * throw SimulationException with the stack corruption message instead of the
 * InvalidOperationException of the underlying Stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Simulation
{
    public sealed class SimulatorStack
    {
        private readonly Stack<SimulationStackCell> _stack;

        public int Count => this._stack.Count;

        public SimulatorStack()
        {
            this._stack = new Stack<SimulationStackCell>();
        }

        public void Push(SimulationStackCell cell)
        {
            this._stack.Push(cell);
        }

        public SimulationStackCell Pop()
        {
            if (this._stack.Count == 0)
                throw new SimulationException(Properties.Resources.SimulationError_StackCorruption);

            return this._stack.Pop();
        }

        public uint PopValue(SimulationEnvironment environment)
        {
            if (this._stack.Count == 0)
                throw new SimulationException(Properties.Resources.SimulationError_StackCorruption);

            return GetCellValue(this._stack.Pop(), environment);
        }

        public uint GetStackCellValue(SimulationStackCell cell, SimulationEnvironment environment)
        {
            return GetCellValue(cell, environment);
        }

        /// <summary>
        /// Any cell type other than the four handled here throws NotSupportedException.
        /// </summary>
        private static uint GetCellValue(SimulationStackCell cell, SimulationEnvironment environment)
        {
            return cell switch
            {
                SimulationStackConstant           constant           => constant.Value,
                SimulationStackCallAdress         callAdress         => callAdress.Value,
                SimulationStackVariable           variable           => GetVariableValue(variable, environment),
                SimulationStackArrayVariable      arrayVariable      => GetArrayVariableValue(arrayVariable, environment),
                _                                                    => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// The environment entry must be a SimulationFunctionVariable; if the lookup yields null or
        /// another kind, InvalidOperationException is thrown. The value is read as currently
        /// stored.
        /// </summary>
        private static uint GetVariableValue(SimulationStackVariable stackVariable, SimulationEnvironment environment)
        {
            var variable = environment.GetVariableByName(stackVariable.VariableName) as SimulationFunctionVariable;
            return variable?.Value ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Same rule for array elements: the entry must be a SimulationFunctionArrayVariable, and
        /// the element is read by the cell's index.
        /// </summary>
        private static uint GetArrayVariableValue(SimulationStackArrayVariable arrayElement, SimulationEnvironment environment)
        {
            var arrayVariable = environment.GetVariableByName(arrayElement.VariableName) as SimulationFunctionArrayVariable;
            return arrayVariable?.GetValueByIndex(arrayElement.ElementIndex) ?? throw new InvalidOperationException();
        }

        public SimulationStackCell Peek()
        {
            if (this._stack.Count == 0)
                throw new SimulationException(Properties.Resources.SimulationError_StackCorruption);

            return this._stack.Peek();
        }

        /// <summary>
        /// Index 0 is the top of the stack, the most recently pushed cell, because Stack enumerates
        /// from the top; indices outside 0 to Count-1 throw SimulationException.
        /// </summary>
        public SimulationStackCell GetElementByIndex(int index)
        {
            if (index < 0 || index >= this._stack.Count)
                throw new SimulationException(Properties.Resources.SimulationError_StackCorruption);

            return this._stack.ElementAt(index);
        }

        public void Clear()
        {
            this._stack.Clear();
        }
    }
}
