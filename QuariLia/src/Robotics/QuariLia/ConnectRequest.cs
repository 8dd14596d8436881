using System.ComponentModel;
using Microsoft.Dss.Core.Attributes;

namespace Robotics.QuariLia
{
    /// <summary>
    /// Request naming the system and mechanical unit to connect to.
    /// </summary>
    [DataContract]
    public class ConnectRequest
    {
        public ConnectRequest()
        {
        }

        /// <summary>
        /// Init only defines axes when this starts with "ROB_", ignoring case.
        /// </summary>
        private string _mechanicalUnit;
        ///<summary>Sets the name of the mechanical unit eg. ROB_1.</summary>
        [DataMember, Description("Sets the name of the mechanical unit eg. ROB_1.")]
        public string MechanicalUnit
        {
            get { return _mechanicalUnit; }
            set { _mechanicalUnit = value; }
        }

        /// <summary>
        /// Passed to Init as its system id, which is used both as the controller guid and in the
        /// "/&lt;id&gt;/INFOSTREAM" path.
        /// </summary>
        private string _systemName;
        ///<summary>Sets the system name.</summary>
        [DataMember, Description("Sets the system name.")]
        public string SystemName
        {
            get { return _systemName; }
            set { _systemName = value; }
        }
    }
}
