/*
 * Data contract that names one signal. It is the request body of GetSignalValue and
 * GetAnalogSignalValue, and its name defaults to an empty string.
 */
using Microsoft.Dss.Core.Attributes;
using System.ComponentModel;

namespace DRAVEVIO.Robotics.ACPM
{
    [DataContract]
    public class SignalNameRef
    {
        private string _name;

        public SignalNameRef()
            : this(string.Empty)
        {
        }

        public SignalNameRef(string name)
        {
            _name = name;
        }

        [Description("Name of digital group signal.")]
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
