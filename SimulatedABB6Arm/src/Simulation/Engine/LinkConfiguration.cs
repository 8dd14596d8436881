using System.ComponentModel;

namespace Microsoft.Robotics.Simulation.Engine
{
    /// <summary>
    /// Holds configuration data for a link.
    /// </summary>
    [Dss.Core.Attributes.DataContract]
    [Description("Holds configuration data for a link.")]
    public struct LinkConfiguration
    {
        /// <summary>
        /// Position vector of the link, in the same units as the table values in
        /// Robot.Configurations.
        /// </summary>
        Microsoft.Robotics.PhysicalModel.Vector3 _transform;

        /// <summary>
        /// The transformation vector of the link.
        /// </summary>
        [Dss.Core.Attributes.DataMember]
        [Description("The transformation vector of the link.")]
        public Microsoft.Robotics.PhysicalModel.Vector3 Transform
        {
            get { return _transform; }
            set { _transform = value; }
        }

        RotationAxis _rotAxis;

        /// <summary>
        /// The rotation axis of the link.
        /// </summary>
        [Dss.Core.Attributes.DataMember]
        [Description("The rotation axis of the link.")]
        public RotationAxis RotAxis
        {
            get { return _rotAxis; }
            set { _rotAxis = value; }
        }

        /// <summary>
        /// Mesh file name only, with no directory.
        /// </summary>
        string _fileName;

        /// <summary>
        /// The name of the mesh file.
        /// </summary>
        [Dss.Core.Attributes.DataMember]
        [Description("The name of the mesh file.")]
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        /// <summary>
        /// Constructs a link configuration.
        /// </summary>
        public LinkConfiguration(float x, float y, float z, RotationAxis rotAxis, string fileName)
            : this(new Microsoft.Robotics.PhysicalModel.Vector3(x, y, z), rotAxis, fileName)
        {
        }
        
        /// <summary>
        /// Constructs a link configuration.
        /// </summary>
        public LinkConfiguration(Microsoft.Robotics.PhysicalModel.Vector3 transform, RotationAxis rotAxis, string fileName)
        {
            _transform = transform;
            _rotAxis = rotAxis;
            _fileName = fileName;
        }
    }
}
