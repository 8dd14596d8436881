/*
 * Base data contract for a named signal reading. Raw holds the value as an object, so
 * AnalogSignalValue passes a boxed float and GroupSignalValue a boxed int.
 */
using Microsoft.Dss.Core.Attributes;

namespace DRAVEVIO.Robotics.ACPM
{
    [DataContract]
    public class SignalValue
    {
        private string _name;
        private object _raw;

        /// <summary>
        /// The parameterless constructor gives an empty name and a null Raw.
        /// </summary>
        public SignalValue()
            : this(string.Empty, null)
        {
        }

        public SignalValue(string name, object raw)
        {
            Name = name;
            Raw = raw;
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Serializes with its runtime type named, since that type varies.
        /// </summary>
        [DataMember]
        public object Raw
        {
            get { return _raw; }
            set { _raw = value; }
        }
    }
}
