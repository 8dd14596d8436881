/*
 * Holds one joint reading as plain values: InfoStreamSubscription fills Joint from a Set's S1
 * field and Value from its S2 field. Because this is a struct, the reading stored in the
 * subscription's array is a separate copy of the local value it was built from.
 */
namespace DRAVEVIO.Robotics.QuariLiaLib
{
    /// <summary>
    /// JointData struct for information about the joints
    /// </summary>
    public struct JointData
    {
        private int _joint;
        private double _time;
        private double _value;                

        public int Joint
        {
            get
            {
                return _joint;
            }
            set
            {
                _joint = value;
            }
        }

        public double Time
        {
            get
            {
                return _time;
            }
            set
            {
                _time = value;
            }
        }

        public double Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
    }
} // namespace DRAVEVIO.Robotics.QuariLiaLib
