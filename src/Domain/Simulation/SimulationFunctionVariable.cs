/*
 * Simulated function variable that keeps a uint value, its display form, a user-entered value and
 * the default from construction. While the variable is fixed, writes through Value are ignored,
 * but UserValue, ResetValueToDefault and ResetToUserValue still overwrite it; the full variable
 * name is its unique attribute.
 */
namespace Jalmenex.STLanguage.Domain.Simulation
{
    using StParser.Types;

    public sealed class SimulationFunctionVariable : BaseSimulationFunctionVariable
    {
        private uint _value;
        private object _displayedValue;
        private object _userValue;
        private readonly object _defaultValue;

        public uint Value
        {
            get => this._value;
            set
            {
                // A fixed variable ignores this write entirely, so the display value stays
                // unchanged as well.
                if (IsFixed) 
                    return;
                
                this._value = value;
                this._displayedValue = FromSimulationValue(value);
            }
        }

        public object DisplayedValue
        {
            get => this._displayedValue;
            private set
            {
                this._displayedValue = value;
                this._value = ToSimulationValue(value);
            }
        }

        /// <summary>
        /// Sets all three forms at once and ignores the fixed flag, so a user can change a fixed
        /// variable.
        /// </summary>
        public object UserValue
        {
            get => this._userValue;
            set
            {
                this._userValue = value;
                this._displayedValue  = value;
                this._value = ToSimulationValue(value);
            }
        }

        public SimulationFunctionVariable(VariableName name, uint value, StType type, bool isFixed = false) : base(name, type)
        {
            this._value          = value;
            this._defaultValue   = FromSimulationValue(value);
            this._displayedValue = this._defaultValue;
            this._userValue      = this._defaultValue;
            this.IsFixed         = isFixed;
        }
        
        /// <summary>
        /// A Real variable given a boxed uint stores it as a float with the same numeric value;
        /// this constructor leaves the variable unfixed.
        /// </summary>
        public SimulationFunctionVariable(VariableName name, object value, StType type) : base(name, type)
        {
            var convertedValue = ConvertToProperType(value);
            
            _defaultValue   = convertedValue;
            _displayedValue = convertedValue;
            _value          = ToSimulationValue(convertedValue);
            _userValue      = convertedValue;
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

        public override void ResetValueToDefault()
        {
            // Passes through UserValue, so value, display value and user value all return to the
            // default.
            this.UserValue = this._defaultValue;
        }

        /// <summary>
        /// Restores display and raw value from the last user value, discarding what the simulation
        /// wrote, even when fixed.
        /// </summary>
        public override void ResetToUserValue()
        {
            this.DisplayedValue = this._userValue;
        }

        protected override VariableName GetUniqueAttribute()
        {
            return this.FullName;
        }

        public bool IsFixed { get; private set; }

        public void FixValue()
        {
            this.IsFixed = true;
        }

        public override void UnfixValue()
        {
            this.IsFixed = false;
        }
    }
}
