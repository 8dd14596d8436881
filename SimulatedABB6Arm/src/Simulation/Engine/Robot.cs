/*
 * Holds the built-in arm geometry: a static table with one row per RobotModel member and seven
 * LinkConfiguration entries per row. Each row lists the base first, then the six joint links, and
 * each entry gives a position, a rotation axis and a mesh file name. ABB6ArmEntity reads row
 * (int)model, column i, for link i. It also fills one LinkParameter per link, which keeps that
 * configuration beside the unit vector of the link's axis. The static constructor fills the table
 * before Robot is first used, so readers never see it empty.
 */
using System.ComponentModel;

using Microsoft.Ccr.Core;

using Microsoft.Dss.Core.Attributes;

using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Robotics.PhysicalModel;


namespace Microsoft.Robotics.Simulation.Engine
{
    /// <summary>
    /// A single link parameter.
    /// </summary>
    [Description("A single link parameter.")]
    public struct LinkParameter
    {
        /// <summary>
        /// Holds a copy of the table entry; LinkConfiguration is a struct, so changing a
        /// LinkParameter's Config never alters Robot.Configurations.
        /// </summary>
        LinkConfiguration _config;

        /// <summary>
        /// The configuration of the link.
        /// </summary>
        public LinkConfiguration Config
        {
            get { return _config; }
            set { _config = value; }
        }

        Vector3 _offset;

        /// <summary>
        /// The rotation offset of the link.
        /// </summary>
        public Vector3 Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        /// <summary>
        /// The rotation of the link.
        /// </summary>
        public Vector3 Rotation;
    }

    /// <summary>
    /// A set of robot configurations.
    /// </summary>
    public static class Robot
    {
        /// <summary>
        /// Default robot configurations.
        /// </summary>
        public readonly static LinkConfiguration[,] Configurations;

        static Robot()
        {
            // Rows follow the RobotModel order, so adding a model needs a new enum member at the
            // matching position and a larger first dimension; the [3, 7] bounds must match the
            // initializer or the code will not compile. Each Transform is the link's zero-pose
            // position relative to the base, and the arm places joint n at link n's Transform
            // minus link n-1's. For example, in the first row J2 at (0.07, 0.352, 0) less J1 at
            // (0, 0.117, 0) gives a joint offset of (0.07, 0.235, 0).
            Configurations = new LinkConfiguration[3, 7]
            {
                /**** IRB 140 M2000 ****/
                {
                    new LinkConfiguration(0.0f, 0.0f, 0.0f, RotationAxis.ZAxis, "IRB140_M2000_Base.obj"),
                    new LinkConfiguration(0.0f, 0.117f, 0.0f, RotationAxis.ZAxis, "IRB140_M2000_J1.obj"),
                    new LinkConfiguration(0.07f, 0.352f, 0.0f, RotationAxis.YAxis, "IRB140_M2000_J2.obj"),
                    new LinkConfiguration(0.07f, 0.712f, 0.065f, RotationAxis.YAxis, "IRB140_M2000_J3.obj"),
                    new LinkConfiguration(0.2995f, 0.712f, 0.0f, RotationAxis.XAxis, "IRB140_M2000_J4.obj"),
                    new LinkConfiguration(0.45f, 0.712f, 0.0f, RotationAxis.YAxis, "IRB140_M2000_J5.obj"),
                    new LinkConfiguration(0.47771f, 0.712f, 0.0f, RotationAxis.XAxis, "IRB140_M2000_J6.obj"),
                },
                /**** IRB 6620 ****/
                {
                    new LinkConfiguration(0.0f, 0.0f, 0.0f, RotationAxis.ZAxis, "IRB6620_220_150_M2004_Base.obj"),
                    new LinkConfiguration(0.0f, 0.23f, 0.0f, RotationAxis.ZAxis, "IRB6620_220_150_M2004_J1.obj"),
                    new LinkConfiguration(0.32f, 0.68f, 0.1305f, RotationAxis.YAxis, "IRB6620_220_150_M2004_J2.obj"),
                    new LinkConfiguration(0.32f, 1.655f, 0.226f, RotationAxis.YAxis, "IRB6620_220_150_M2004_J3.obj"),
                    new LinkConfiguration(0.502f, 1.855f, 0.0f, RotationAxis.XAxis, "IRB6620_220_150_M2004_J4.obj"),
                    new LinkConfiguration(1.207f, 1.855f, 0.097f, RotationAxis.YAxis, "IRB6620_220_150_M2004_J5.obj"),
                    new LinkConfiguration(1.370f, 1.855f, 0.0f, RotationAxis.XAxis, "IRB6620_220_150_M2004_J6.obj"),
                },
                /**** IRB 120 ****/
                {
                    new LinkConfiguration(0.0f, 0.0f, 0.0f, RotationAxis.ZAxis, "IRB120Base.obj"),
                    new LinkConfiguration(0.0f, 0.1f, 0.0f, RotationAxis.ZAxis, "IRB120J1.obj"),
                    new LinkConfiguration(0.0f, 0.29f, 0.1f, RotationAxis.YAxis, "IRB120J2.obj"),
                    new LinkConfiguration(0.0f, 0.56f, 0.1f, RotationAxis.YAxis, "IRB120J3.obj"),
                    new LinkConfiguration(0.1f, 0.63f, 0.0f, RotationAxis.XAxis, "IRB120J4.obj"),
                    new LinkConfiguration(0.302f, 0.63f, 0.1f, RotationAxis.YAxis, "IRB120J5.obj"),
                    new LinkConfiguration(1.474f, 0.63f, 0.0f, RotationAxis.XAxis, "IRB120J6.obj"),
                }
            };
        }
    }
}
