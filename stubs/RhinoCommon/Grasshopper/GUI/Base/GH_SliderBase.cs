// Stand-in for Grasshopper (the CAD host's API): the value range and value of a slider.
using System;

namespace Grasshopper.GUI.Base
{
    /// <summary>
    /// A slider's range and value. The value reads as the set value limited to the range, so the
    /// range and the value can be set in any order.
    /// </summary>
    public class GH_SliderBase
    {
        private decimal _minimum;
        private decimal _maximum = 1m;
        private decimal _value = 0.25m;

        internal GH_SliderBase()
        {
        }

        public decimal Minimum
        {
            get => _minimum;
            set
            {
                _minimum = value;
                if (_maximum < _minimum) _maximum = _minimum;
            }
        }

        public decimal Maximum
        {
            get => _maximum;
            set
            {
                _maximum = value;
                if (_minimum > _maximum) _minimum = _maximum;
            }
        }

        /// <summary>The slider's value, limited to <see cref="Minimum"/>..<see cref="Maximum"/>.</summary>
        public decimal Value
        {
            get => Clamp(_value);
            set => _value = value;
        }

        private decimal Clamp(decimal value) => Math.Min(_maximum, Math.Max(_minimum, value));
    }
}
