/*
 * Simulated function block variable that keeps its raw value as a byte array alongside a display
 * value, converting between the two whenever either is set. Values move through the simulator
 * stack: PushValueToStack pushes the current value as a constant, and UpdateValueFromStack pops a
 * value and stores it unless the variable is fixed. A default in display form, captured at
 * construction, is restored by ResetValueToDefault.
 */
using System;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Simulation
{
    public class SimulationFunctionBlockVariable : BaseSimulationFunctionBlockVariable
    {
        private byte[] _value;
        private bool   _isFixed;
        private readonly object _defaultValue;
        private object _displayedValue;

        /// <summary>
        /// Setting the raw bytes recomputes the display value, so the two stay in step.
        /// </summary>
        protected byte[] Value
        {
            get => this._value;
            private set
            {
                this._value = value;
                this._displayedValue = FromSimulationValue(value);
            }
        }

        public object DisplayedValue
        {
            get => this._displayedValue;
            set
            {
                this._displayedValue = value;
                this.Value = ToSimulationValue(value);
            }
        }

        public SimulationFunctionBlockVariable(byte[] value, FbVariableIdentificator identifier, StType type, VariableName name, string sourceFileId, bool isFixed = false) : base(identifier, type, name, sourceFileId)
        {
            _isFixed             = isFixed;
            this._value          = value;
            this._defaultValue   = FromSimulationValue(value);
            this._displayedValue = this._defaultValue;
        }

        /// <summary>
        /// A Real variable given a boxed uint stores it converted numerically to float, so 3u
        /// becomes 3.0f before being turned into bytes; any other value is used as given.
        /// </summary>
        public SimulationFunctionBlockVariable(object value, FbVariableIdentificator identifier, StType type, VariableName name, string sourceFileId, bool isFixed = false) : base(identifier, type, name, sourceFileId)
        {
            var convertedValue = ConvertToProperType(value);

            _isFixed             = isFixed;
            this._value          = ToSimulationValue(convertedValue);
            this._defaultValue   = convertedValue;
            this._displayedValue = convertedValue;
        }

        private object ConvertToProperType(object value)
        {
            if (Type != StType.Real)
                return value;

            uint convertible;
            switch (value)
            {
                case uint:
                    convertible = (uint)value;
                    break;
                default:
                    return value;
            }

            return (float)convertible;
        }

        public override byte[] GetValue()
        {
            // Returns a copy so callers cannot change the stored bytes.
            return (byte[])this._value.Clone();
        }

        /// <summary>
        /// Bool values use only the first byte; other scalar types read the first four bytes as a
        /// uint with BitConverter, so the array must hold at least four bytes. Array types and a
        /// null type throw.
        /// </summary>
        public override void PushValueToStack(SimulatorStack stack)
        {
            uint value;
            switch (Type)
            {
                case ArrayType:
                    throw new NotImplementedException();
                case null:
                    throw new NotSupportedException(nameof(Type));
                default:
                {
                    if(Type == StType.Bool)
                        value = Value[0];
                    else
                    {
                        value = BitConverter.ToUInt32(Value, 0);
                    }

                    break;
                }
            }

            stack.Push(new SimulationStackConstant(value));
        }

        public override void UpdateValueFromStack(SimulationEnvironment environment)
        {
            // The value is popped even when the variable is fixed, so the stack stays balanced; a
            // fixed variable simply discards it.
            uint value = environment.Stack.PopValue(environment);
            if (this._isFixed)
                return;
            
            // Stores four bytes in BitConverter order whatever the variable's type.
            this.Value = BitConverter.GetBytes(value);
        }

        public override void ResetValueToDefault()
        {
            // Goes through DisplayedValue, so the default is re-encoded to bytes and the fixed
            // flag is not checked.
            this.DisplayedValue = this._defaultValue;
        }

        public void FixValue()
        {
            this._isFixed = true;
        }

        public override void UnfixValue()
        {
            this._isFixed = false;
        }

        public bool IsFixed => _isFixed;
    }
}
