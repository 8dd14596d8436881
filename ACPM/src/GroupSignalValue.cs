/*
 * Data contract for a named digital group signal reading that holds an int. The value is passed to
 * the SignalValue base as Raw and is also kept in Value.
 */
using Microsoft.Dss.Core.Attributes;
using System.ComponentModel;

namespace DRAVEVIO.Robotics.ACPM
{
    [DataContract]
    public class GroupSignalValue : SignalValue
    {
        private int _value;

        public GroupSignalValue()
            : this(0, string.Empty)
        {
        }

        /// <summary>
        /// The int is boxed into Raw at construction. Assigning Value afterwards leaves Raw
        /// unchanged.
        /// </summary>
        public GroupSignalValue(int value, string name)
            : base(name, value)
        {
            Value = value;
        }

        [Description("The value of the digital group signal.")]
        [DataMember]
        public int Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
