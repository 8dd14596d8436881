// Plain stand-in for the robot controller SDK (not the real SDK): the motion system of a virtual
// controller, whose one mechanical unit is ROB_1 (6 axes, tool0, wobj0).
namespace DRAVEVIO.Robotics.Controllers.MotionDomain
{
    using DRAVEVIO.Robotics.Controllers.RapidDomain;

    public class MechanicalUnit
    {
        internal MechanicalUnit()
        {
        }

        public string Name
        {
            get { return "ROB_1"; }
        }

        public int NumberOfAxes
        {
            get { return 6; }
        }

        public RapidData Tool
        {
            get { return new RapidData("tool0", "tooldata", "PERS", string.Empty); }
        }

        public RapidData WorkObject
        {
            get { return new RapidData("wobj0", "wobjdata", "PERS", string.Empty); }
        }
    }

    public class MotionSystem
    {
        internal MotionSystem()
        {
        }

        public MechanicalUnit ActiveMechanicalUnit
        {
            get { return new MechanicalUnit(); }
        }
    }
}
