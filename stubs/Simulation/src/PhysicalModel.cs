// Plain stand-in for the robotics simulation engine's physical model (Microsoft.Robotics.PhysicalModel):
// vectors, poses, materials and the shape and joint descriptions, as plain data. Not the real engine.
namespace Microsoft.Robotics.PhysicalModel
{
    using System;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Robotics.Simulation.Engine;
    using xna = Microsoft.Xna.Framework;

    [DataContract]
    public struct Vector3
    {
        [DataMember]
        public float X;
        [DataMember]
        public float Y;
        [DataMember]
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0} {1} {2})", X, Y, Z);
        }
    }

    [DataContract]
    public struct Vector4
    {
        [DataMember]
        public float X;
        [DataMember]
        public float Y;
        [DataMember]
        public float Z;
        [DataMember]
        public float W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }

    [DataContract]
    public struct Quaternion
    {
        [DataMember]
        public float X;
        [DataMember]
        public float Y;
        [DataMember]
        public float Z;
        [DataMember]
        public float W;

        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0} {1} {2} {3})", X, Y, Z, W);
        }
    }

    /// <summary>A position and an orientation; <c>new Pose()</c> is the identity.</summary>
    [DataContract]
    public struct Pose
    {
        [DataMember]
        public Vector3 Position;
        [DataMember]
        public Quaternion Orientation;

        public Pose()
            : this(new Vector3())
        {
        }

        public Pose(Vector3 position)
            : this(position, new Quaternion(0, 0, 0, 1))
        {
        }

        public Pose(Vector3 position, Quaternion orientation)
        {
            Position = position;
            Orientation = orientation;
        }
    }

    public struct AxisAngle
    {
        public Vector3 Axis;
        public float Angle;

        public AxisAngle(Vector3 axis, float angle)
        {
            Axis = axis;
            Angle = angle;
        }
    }

    /// <summary>Conversions between the physical model's and XNA's vectors and quaternions.</summary>
    public static class TypeConversion
    {
        public static xna.Vector3 ToXNA(Vector3 v)
        {
            return new xna.Vector3(v.X, v.Y, v.Z);
        }

        public static xna.Quaternion ToXNA(Quaternion q)
        {
            return new xna.Quaternion(q.X, q.Y, q.Z, q.W);
        }

        public static Vector3 FromXNA(xna.Vector3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        public static Quaternion FromXNA(xna.Quaternion q)
        {
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }
    }

    public class MaterialProperties
    {
        public MaterialProperties(string name, float restitution, float dynamicFriction, float staticFriction)
        {
            Name = name;
            Restitution = restitution;
            DynamicFriction = dynamicFriction;
            StaticFriction = staticFriction;
        }

        public string Name { get; set; }

        public float Restitution { get; set; }

        public float DynamicFriction { get; set; }

        public float StaticFriction { get; set; }
    }

    public class MassDensity
    {
        public float Mass { get; set; }

        public float Density { get; set; }
    }

    /// <summary>What a shape is: size, mass, placement on its entity, look and material.</summary>
    public class ShapeProperties
    {
        public ShapeProperties(string name, float mass, Pose localPose)
        {
            Name = name;
            MassDensity = new MassDensity();
            MassDensity.Mass = mass;
            LocalPose = localPose;
        }

        /// <summary>The shape's pose relative to its entity (a field, so its parts can be set).</summary>
        public Pose LocalPose;

        public string Name { get; set; }

        public MassDensity MassDensity { get; set; }

        public Vector3 Dimensions { get; set; }

        public float Radius { get; set; }

        public float Height { get; set; }

        public Vector4 DiffuseColor { get; set; }

        public string TextureFileName { get; set; }

        public MaterialProperties Material { get; set; }

        public bool EnableContactNotifications { get; set; }
    }

    public class BoxShapeProperties : ShapeProperties
    {
        public BoxShapeProperties(float mass, Pose localPose, Vector3 dimensions)
            : this(null, mass, localPose, dimensions)
        {
        }

        public BoxShapeProperties(string name, float mass, Pose localPose, Vector3 dimensions)
            : base(name, mass, localPose)
        {
            Dimensions = dimensions;
        }
    }

    public class SphereShapeProperties : ShapeProperties
    {
        public SphereShapeProperties(string name, float mass, Pose localPose, float radius)
            : base(name, mass, localPose)
        {
            Radius = radius;
        }
    }

    public class CapsuleShapeProperties : ShapeProperties
    {
        public CapsuleShapeProperties(float mass, Pose localPose, float radius, float height)
            : base(null, mass, localPose)
        {
            Radius = radius;
            Height = height;
        }
    }

    /// <summary>A shape made from a mesh: its counts and buffers (empty for a placeholder mesh).</summary>
    public class MeshShapeProperties : ShapeProperties
    {
        public MeshShapeProperties(string name, float mass)
            : base(name, mass, new Pose())
        {
        }

        public int FaceCount { get; set; }

        public int VertexCount { get; set; }

        public int[] IndexBuffer { get; set; }

        public float[] VertexBuffer { get; set; }
    }

    public enum JointDOFMode
    {
        Locked,
        Limited,
        Free
    }

    public enum JointDriveMode
    {
        Position,
        Velocity
    }

    public class SpringProperties
    {
        public SpringProperties(float springCoefficient, float damperCoefficient, float equilibriumPosition)
        {
            SpringCoefficient = springCoefficient;
            DamperCoefficient = damperCoefficient;
            EquilibriumPosition = equilibriumPosition;
        }

        public float SpringCoefficient { get; set; }

        public float DamperCoefficient { get; set; }

        public float EquilibriumPosition { get; set; }
    }

    public class JointDriveProperties
    {
        public JointDriveProperties(JointDriveMode mode, SpringProperties spring, float forceLimit)
        {
            Mode = mode;
            Spring = spring;
            ForceLimit = forceLimit;
        }

        public JointDriveMode Mode { get; set; }

        public SpringProperties Spring { get; set; }

        public float ForceLimit { get; set; }
    }

    public class JointAngularProperties
    {
        public JointDOFMode TwistMode { get; set; }

        public JointDOFMode Swing1Mode { get; set; }

        public JointDOFMode Swing2Mode { get; set; }

        public JointDriveProperties TwistDrive { get; set; }

        public JointDriveProperties SwingDrive { get; set; }

        public Quaternion DriveTargetOrientation { get; set; }
    }

    /// <summary>One end of a joint: the entity, the joint's normal and axis, and where it attaches.</summary>
    public class EntityJointConnector
    {
        public EntityJointConnector(VisualEntity entity, Vector3 jointNormal, Vector3 jointAxis, Vector3 jointConnectPoint)
        {
            Entity = entity;
            JointNormal = jointNormal;
            JointAxis = jointAxis;
            JointConnectPoint = jointConnectPoint;
        }

        public VisualEntity Entity { get; set; }

        public Vector3 JointNormal { get; set; }

        public Vector3 JointAxis { get; set; }

        public Vector3 JointConnectPoint { get; set; }
    }

    public class JointProperties
    {
        public JointProperties(JointAngularProperties angular, EntityJointConnector[] connectors)
        {
            Angular = angular;
            Connectors = connectors;
        }

        public string Name { get; set; }

        public JointAngularProperties Angular { get; set; }

        public EntityJointConnector[] Connectors { get; set; }
    }
}
