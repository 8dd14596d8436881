using System.ComponentModel;
using Microsoft.Dss.Core.Attributes;

namespace DRAVEVIO.Robotics.ACPM
{
    /// <summary>
    /// Information about DRAVEVIO robot controller system
    /// </summary>
    [Description("Information about DRAVEVIO robot controller system.")]
    [DataContract]
    public class SystemInfo
    {
        private string _id;
        private string _ipAddress;
        private string _name;

        /// <summary>
        /// Id of the DRAVEVIO robot controller system.
        /// </summary>
        [Description("Id of the DRAVEVIO robot controller system.")]
        [DataMember]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// IP address of the DRAVEVIO robot controller system.
        /// </summary>
        [Description("IP address of the DRAVEVIO robot controller system.")]
        [DataMember]
        public string IPAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        /// <summary>
        /// Name of the DRAVEVIO robot controller system.
        /// </summary>
        [DataMember]
        [Description("Name of the DRAVEVIO robot controller system.")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
