/*
 * Defines the data contract of the simulated six-axis arm service: a serializable state record,
 * the request messages its operations port accepts, and a 3D coordinate type. The port admits the
 * default lookup and drop, plus three operations. Get answers with a SimulatedABB6ArmState or a
 * Fault. Replace carries a whole new state. Connect is an update whose body names a controller
 * system and a mechanical unit. Each state and request value sits in a private field behind a
 * plain get/set property, and the DataMember attributes on those properties mark what is
 * serialized.
 */
using System;
using System.ComponentModel;

using W3C.Soap;

using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;

using dssp = Microsoft.Dss.ServiceModel.Dssp;

namespace Microsoft.Robotics.Services.Simulation.CyreRo
{
    /// <summary>
    /// Simulated ABB 6 Arm - Contract
    /// </summary>
    public sealed class Contract
    {
        /// <summary>
        /// The contract identifier of the service
        /// </summary>
        public const string Identifier = "http://schemas.abb.com/robotics/acpm/simulatedabb6arm.html";
    }

#region Simulated ABB 6 Arm State
    /// <summary>
    /// Simulated ABB 6 Arm - State
    /// </summary>
    [DataContract]
    [Description("Simulated ABB 6 arm state.")]
    public class SimulatedABB6ArmState
    {
        /// <summary>
        /// Insert entity in simulation at service start
        /// </summary>
        [DataMember]
        [Description("When true the entity will be inserted in simulation at start of service.")]
        public bool InsertEntity
        {
            get
            {
                return _insertEntity;
            }
            set
            {
                _insertEntity = value;
            }
        }

        /// <summary>
        /// Defaults to true, so a state that never sets InsertEntity asks for the entity to be
        /// inserted at start.
        /// </summary>
        private bool _insertEntity = true;

        /// <summary>
        /// Position of arm
        /// </summary>
        [DataMember]
        [Description("Position of ABB 6 arm.")]
        public Coordinate Position
        {
            get
            {
                return _position;
            }
            set
            {
                _position = value;
            }
        }
        /// <summary>
        /// A fresh Coordinate, so Position starts at (0, 0, 0) and is non-null even when nothing
        /// sets it; each state gets its own instance rather than sharing Coordinate.Zero.
        /// </summary>
        private Coordinate _position = new Coordinate();

        /// <summary>
        /// Robot model
        /// </summary>
        [DataMember]
        [Description("Robot model (IRB140 or IRB6620).")]
        public string RobotModel
        {
            get
            {
                return _model;
            }
            set
            {
                _model = value;
            }
        }

        /// <summary>
        /// Null until assigned; this is a free-form string, not the RobotModel enum that
        /// ABB6ArmEntity takes, so any text is accepted here.
        /// </summary>
        private string _model;

        /// <summary>
        /// Simulate cable
        /// </summary>
        [DataMember]
        [Description("When true a simulate cable will be inserted as part of ABB 6 arm, works currently only with IRB6620.")]
        public bool SimulateCable
        {
            get
            {
                return _simulateCable;
            }
            set
            {
                _simulateCable = value;
            }
        }

        /// <summary>
        /// False by default; in ABB6ArmEntity the simulateCable argument builds a cable only when
        /// the model is the RobotModel member at index 1, and with any other model it has no effect
        /// there.
        /// </summary>
        private bool _simulateCable = false;
    }
    #endregion

    #region Simulated ABB 6 Arm Operations Port
    /// <summary>
    /// SimulatedABB6Arm operations port.
    /// </summary>
    [ServicePort()]
    public class SimulatedABB6ArmOperations : PortSet<dssp.DsspDefaultLookup, dssp.DsspDefaultDrop, Get, Replace, Connect>
    {
    }

    /// <summary>
    /// Abb6ArmConnect
    /// </summary>
    [Description("Connect the simulated ABB 6 arm to an ABB robot controller system and a mechanical unit.")]
    public class Connect : dssp.Update<ConnectRequest, PortSet<dssp.DefaultUpdateResponseType, Fault>>
    {
    }

    #endregion

    #region Request Types

    /// <summary>
    /// Connect request
    /// </summary>
    [DataContract]
    public class ConnectRequest
    {
        /// <summary>
        /// system name
        /// </summary>
        [DataMember]
        [Description("Name of the ABB robot controller system.")]
        public string SystemName
        {
            get { return _systemName; }
            set { _systemName = value; }
        }
        /// <summary>
        /// Both request fields start null, and their setters accept any string, including null or
        /// empty.
        /// </summary>
        private string _systemName;

        /// <summary>
        /// Mechanical unit
        /// </summary>
        [DataMember]
        [Description("Name of the mechanical unit eg. ROB_1.")]
        public string MechanicalUnit
        {
            get { return _mechanicalUnit; }
            set { _mechanicalUnit = value; }
        }
        private string _mechanicalUnit;
    }

    /// <summary>
    /// Replace
    /// </summary>
    public class Replace : dssp.Replace<SimulatedABB6ArmState, PortSet<dssp.DefaultReplaceResponseType, Fault>>
    {
    }

    /// <summary>
    /// Get
    /// </summary>
    public class Get : dssp.Get<dssp.GetRequestType, PortSet<SimulatedABB6ArmState, Fault>>
    {
    }

    #endregion

    #region Coordinate


    /// <summary>
    /// Generic 3D coordinate
    /// </summary>
    [DataContract()]
    public class Coordinate
    {
        /// <summary>
        /// Zero member
        /// </summary>
        public static Coordinate Zero
        {
            get
            {
                return _zero;
            }
        }

        /// <summary>
        /// Built once when the type is initialized; the Zero getter returns this same instance on
        /// every call.
        /// </summary>
        private static Coordinate _zero = new Coordinate(0, 0, 0);

        /// <summary>
        /// Constructor
        /// </summary>
        public Coordinate()
            : this(0, 0, 0)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public Coordinate(float x, float y, float z)
        {
            // The parameterless constructor chains here with (0, 0, 0), so every Coordinate starts
            // with all three components assigned.
            _x = x;
            _y = y;
            _z = z;
        }

        private float _x;
        private float _y;
        private float _z;

        /// <summary>
        /// X field
        /// </summary>
        [DataMember]
        public float X
        {
            get
            {
                return _x;
            }
            set
            {
                _x = value;
            }
        }

        /// <summary>
        /// Y field
        /// </summary>
        [DataMember]
        public float Y
        {
            get
            {
                return _y;
            }
            set
            {
                _y = value;
            }
        }

        /// <summary>
        /// Z field
        /// </summary>
        [DataMember]
        public float Z
        {
            get
            {
                return _z;
            }
            set
            {
                _z = value;
            }
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(Coordinate other)
        {
            // Compares components with float ==, so equality is exact. Values that differ only by
            // rounding are unequal, 0 and -0 are equal, and a coordinate holding NaN is not equal
            // even to itself.
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool result = false;
            // Only a Coordinate instance reaches the component comparison; null or any other type
            // yields false.
            if (obj != null && obj is Coordinate)
            {
                result = Equals((Coordinate)obj);
            }

            return result;
        }

        /// <summary>
        /// To String
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Uses the current thread culture, so the text varies by machine settings and suits
            // display rather than parsing back.
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            // The doubled braces produce literal braces. With X=1.5, Y=0 and Z=2, an English
            // culture gives "{X:1.5 Y:0 Z:2}", and a culture with comma decimals gives "{X:1,5 Y:0
            // Z:2}".
            return string.Format(ci, "{{X:{0} Y:{1} Z:{2}}}", X.ToString(ci), Y.ToString(ci), Z.ToString(ci));
        }
    }
    #endregion
}
