/*
 * Data contract for a named analog signal reading that holds a float. The constructor hands the
 * value to the SignalValue base as Raw and also stores it in Value.
 */
using Microsoft.Dss.Core.Attributes;
using System.ComponentModel;

namespace DRAVEVIO.Robotics.ACPM
{
    [DataContract]
    public class AnalogSignalValue : SignalValue
    {
        private float _value;

        public AnalogSignalValue()
            : this(0, string.Empty)
        {
        }

        /// <summary>
        /// The float is boxed into Raw here. Later assignments to Value do not change Raw. The
        /// parameterless constructor gives 0 and an empty name.
        /// </summary>
        public AnalogSignalValue(float value, string name)
            : base(name, value)
        {
            Value = value;
        }

        [Description("The value of the signal.")]
        [DataMember]
        public float Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
