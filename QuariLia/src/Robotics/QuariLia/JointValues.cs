using Microsoft.Dss.Core.Attributes;

namespace Robotics.QuariLia
{
    /// <summary>
    /// JointValues is used to define the joint values.
    /// </summary>
    [DataContract]
    public class JointValues
    {
        public JointValues()
        {
        }

        /// <summary>
        /// Six entries, one per joint axis, matching the six axes streamed.
        /// </summary>
        private float[] _values = new float[6];
        [DataMember]
        public float[] Values
        {
            get { return _values; }
            // The setter takes any array, including null or a different length.
            set { _values = value; }
        }
    }

    /// <summary>
    /// JointValuesEventRequest is used to send joint values in the AnalogSensor notification.
    /// </summary>
    [DataContract()]
    public class JointValuesEventRequest
    {
        public JointValuesEventRequest()
        {
        }

        /// <summary>
        /// Starts as a non-null, six-value JointValues, so Joints.Values can be read without a null
        /// check.
        /// </summary>
        private JointValues _joints = new JointValues();
        [DataMember]
        public JointValues Joints
        {
            get { return _joints; }
            // Can be set to null, after which Joints returns null.
            set { _joints = value; }
        }
    }
}
