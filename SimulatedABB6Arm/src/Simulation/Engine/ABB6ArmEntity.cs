using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.ComponentModel;

using Microsoft.Xna.Framework.Graphics;

using Microsoft.Dss.Core.Attributes;

using Microsoft.Ccr.Core;
using xna = Microsoft.Xna.Framework;
using W3C.Soap;

using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Robotics.PhysicalModel;

namespace Microsoft.Robotics.Simulation.Engine
{
    /// <summary>
    /// Robot models, in the row order of Robot.Configurations.
    /// </summary>
    [DataContract]
    [Description("The robot model.")]
    public enum RobotModel
    {
        /// <summary>
        /// IRB 140 M2000
        /// </summary>
        IRB140,
        /// <summary>
        /// IRB 6620
        /// </summary>
        IRB6620,
        /// <summary>
        /// IRB 120
        /// </summary>
        IRB120
    }

    /// <summary>
    /// The axis a link turns about.
    /// </summary>
    [DataContract]
    [Description("The rotation axis of a link.")]
    public enum RotationAxis
    {
        /// <summary>
        /// X axis
        /// </summary>
        XAxis,
        /// <summary>
        /// Y axis
        /// </summary>
        YAxis,
        /// <summary>
        /// Z axis
        /// </summary>
        ZAxis
    }

    /// <summary>
    /// Six axis arm built from the model's row of Robot.Configurations: one mesh entity per link
    /// (base, J1 to J6) and six joints, joint n joining link n-1 to link n at link n's position.
    /// Name and insertion are left to the caller; the service names it "ABB6Arm: {guid}".
    /// </summary>
    [DataContract]
    [Description("The ABB six axis arm entity.")]
    public class ABB6ArmEntity : VisualEntity
    {
        /// <summary>
        /// Per link, base first: its configuration, and in Rotation the unit vector of the axis
        /// its RotAxis names.
        /// </summary>
        LinkParameter[] _parameters = new LinkParameter[7];
        MeshEntity[] _links = new MeshEntity[7];
        PhysicsJoint[] _joints = new PhysicsJoint[6];

        bool _firstUpdate = true;

        /// <summary>
        /// Creates the arm at a position.
        /// </summary>
        /// <param name="position">position of the base</param>
        /// <param name="model">the robot model</param>
        /// <param name="simulateCable">hangs a cable between links 3 and 6 (IRB6620 only)</param>
        public ABB6ArmEntity(Vector3 position, RobotModel model, bool simulateCable)
        {
            this.State.Pose.Position = position;

            // Link transforms are absolute zero-pose positions, so each link sits at the arm's
            // position plus its transform, and the mesh is shifted back by the same transform.
            for (int i = 0; i < _links.Length; i++)
            {
                LinkConfiguration config = Robot.Configurations[(int)model, i];
                _parameters[i].Config = config;
                _parameters[i].Rotation = new Vector3(
                    config.RotAxis == RotationAxis.XAxis ? 1f : 0f,
                    config.RotAxis == RotationAxis.YAxis ? 1f : 0f,
                    config.RotAxis == RotationAxis.ZAxis ? 1f : 0f);

                _links[i] = new MeshEntity(new Pose(config.Transform), position + config.Transform, config.FileName);
                // The GUID suffix keeps link names unique when more than one arm exists.
                _links[i].State.Name = Path.GetFileNameWithoutExtension(config.FileName) + ": " + Guid.NewGuid().ToString("B");
                InsertEntity(_links[i]);
            }

            // Twist is free about the link's axis with a stiff position drive, as the cable's
            // joints have; swing stays locked (the default), so each joint only turns about its
            // axis. The identity target is the zero pose.
            JointAngularProperties jointProps = new JointAngularProperties();
            jointProps.TwistMode = JointDOFMode.Free;
            jointProps.TwistDrive = new JointDriveProperties(
                        JointDriveMode.Position,
                        new SpringProperties(50000f, 10000f, 0f),
                        1000000.0f);
            jointProps.DriveTargetOrientation = new Quaternion(0f, 0f, 0f, 1f);

            for (int n = 1; n < _links.Length; n++)
            {
                Vector3 axis = _parameters[n].Rotation;
                // A cyclic swap of a unit axis gives a unit normal at right angles to it.
                Vector3 normal = new Vector3(axis.Y, axis.Z, axis.X);
                // The entities are filled in on the first Update. The joint sits at link n's
                // origin, which is link n's transform less link n-1's in link n-1's frame.
                _joints[n - 1] = PhysicsJoint.Create(new JointProperties(jointProps, new EntityJointConnector[]
                {
                    new EntityJointConnector(null, normal, axis, _parameters[n].Config.Transform - _parameters[n - 1].Config.Transform),
                    new EntityJointConnector(null, normal, axis, new Vector3())
                }));
                _joints[n - 1].State.Name = "J" + n.ToString(CultureInfo.InvariantCulture);
            }

            // The state's description says the cable works only with the IRB6620.
            if (simulateCable && model == RobotModel.IRB6620)
            {
                ABBCableEntity cable = new ABBCableEntity(_links[3], _links[6]);
                cable.State.Name = "ABBCable: " + Guid.NewGuid().ToString("B");
                InsertEntity(cable);
            }
        }

        /// <summary>
        /// Sets the joint angles at the next frame.
        /// </summary>
        /// <param name="values">degrees, one per axis in order; those past the sixth are ignored</param>
        public void SetJointAngles(float[] values)
        {
            // Copied here, so a null array throws to the caller and not on the frame.
            float[] angles = new float[Math.Min(values.Length, _joints.Length)];
            Array.Copy(values, angles, angles.Length);
            DeferredTaskQueue.Post(new Task<float[]>(angles, new Handler<float[]>(SetJointAnglesInternal)));
        }

        void SetJointAnglesInternal(float[] angles)
        {
            for (int i = 0; i < angles.Length; i++)
            {
                xna.Quaternion quat = xna.Quaternion.CreateFromAxisAngle(
                    TypeConversion.ToXNA(_parameters[i + 1].Rotation), xna.MathHelper.ToRadians(angles[i]));
                _joints[i].SetAngularDriveOrientation(TypeConversion.FromXNA(quat));
            }
        }

        /// <summary>
        /// Makes the base kinematic and wires and inserts the joints on the first frame, when the
        /// links have their physics entities.
        /// </summary>
        public override void Update(FrameUpdate update)
        {
            if (_firstUpdate)
            {
                _firstUpdate = false;
                _links[0].PhysicsEntity.IsKinematic = true;
                for (int n = 1; n < _links.Length; n++)
                {
                    _joints[n - 1].State.Connectors[0].Entity = _links[n - 1];
                    _joints[n - 1].State.Connectors[1].Entity = _links[n];
                    PhysicsEngine.InsertJoint(_joints[n - 1]);
                }
            }

            base.Update(update);
        }
    }

    /// <summary>
    /// Chain of capsule links held together by free swing and twist joints, hung between two
    /// entities. Joint count is one more than link count, so joint i joins link i-1 to link i, and
    /// the first and last joints attach to the two end entities.
    /// </summary>
    [DataContract]
    [Description("The cable entity.")]
    public class ABBCableEntity : VisualEntity
    {
        PhysicalModel.Pose _joint1;
        PhysicalModel.Pose _joint2;
        VisualEntity _entity1;
        VisualEntity _entity2;

        float _linkMass = 1.0f;
        float _linkLength = 0.05f; // size of individual link
        float _linkThickness = 0.025f; // diameter
        int _jointCount = 25;

        List<Joint> _joints = new List<Joint>();
        List<SingleShapeEntity> _links = new List<SingleShapeEntity>();


        bool _firstUpdate = true;

        /// <summary>
        /// Uses the field defaults: 25 joints and 24 links, each 0.05 long, 0.025 thick and of mass
        /// 1. _joint1 and _joint2 stay default poses, so both end connectors sit at their entity's
        /// origin.
        /// </summary>
        public ABBCableEntity(VisualEntity entity1, VisualEntity entity2)
        {
            _entity1 = entity1;
            _entity2 = entity2;

            CreateCableEntity();
        }

        public ABBCableEntity(VisualEntity entity1, VisualEntity entity2, PhysicalModel.Pose joint1, PhysicalModel.Pose joint2, float cableLength, float cableThickness, int segments)
        {
            _entity1 = entity1;
            _entity2 = entity2;

            _joint1 = joint1;
            _joint2 = joint2;

            // Each link gets an equal share of the length. For example, a cableLength of 1.2 over
            // 24 segments gives links 0.05 long. A segments value of zero divides by zero in float
            // and gives an infinite length with no exception.
            _linkLength = cableLength / (float)segments;
            _linkThickness = cableThickness;

            // One joint per segment boundary, ends included, so 24 segments need 25 joints.
            _jointCount = segments + 1;

            CreateCableEntity();
        }

        private void CreateCableEntity()
        {
            for (int i = 0; i < _jointCount; i++)
            {
                JointAngularProperties jointProps = new JointAngularProperties();
                // The same drive object is shared by the twist and swing drives of this joint.
                // Position mode with a stiff spring pulls the cable toward the target orientation
                // while leaving every axis free.
                JointDriveProperties jointDrive = new JointDriveProperties(
                            JointDriveMode.Position,
                            new SpringProperties(50000f, 10000f, 0f),
                            1000000.0f);
                jointProps.TwistMode = JointDOFMode.Free;
                jointProps.TwistDrive = jointDrive;
                jointProps.DriveTargetOrientation = new Quaternion(0f, 1f, 0f, 0f);

                jointProps.Swing1Mode = JointDOFMode.Free;
                jointProps.Swing2Mode = JointDOFMode.Free;
                jointProps.SwingDrive = jointDrive;

                // The connectors array is empty here. Its entities are filled in on the first
                // Update, because the links do not exist yet and the physics engine does not exist
                // at construction.
                _joints.Add(PhysicsJoint.Create(new JointProperties(jointProps, new EntityJointConnector[2])));
                _joints[i].State.Name = "Joint" + i.ToString(CultureInfo.InvariantCulture);
                PhysicsJoint physicsJoint = (PhysicsJoint)_joints[i];
                // The first joint anchors at the given offset on entity1. Every other joint
                // anchors at the top end (+half length) of the previous link.
                if (i == 0)
                {
                    physicsJoint.State.Connectors[0]
                        = new EntityJointConnector(null, new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f), _joint1.Position);
                }
                else
                {
                    physicsJoint.State.Connectors[0]
                        = new EntityJointConnector(null, new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f),
                            new Vector3(0f, _linkLength / 2f, 0f));
                }

                // The last joint anchors at the given offset on entity2. Every other joint anchors
                // at the bottom end (-half length) of the next link, so adjacent links meet end to
                // end.
                if (i == _jointCount - 1)
                {
                    physicsJoint.State.Connectors[1]
                        = new EntityJointConnector(null, new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f), _joint2.Position);
                }
                else
                {
                    physicsJoint.State.Connectors[1]
                        = new EntityJointConnector(null, new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f),
                            new Vector3(0f, -_linkLength / 2f, 0f));
                }
            }

            // One link fewer than joints. Each link is placed at the cable's own position and is
            // pulled into line by the joints once the simulation starts.
            for (int i = 0; i < _jointCount - 1; i++)
            {
                CapsuleShapeProperties linkProps = new CapsuleShapeProperties(
                    _linkMass,
                    new Pose(new Vector3(0, 0, 0)),
                     _linkThickness,
                    _linkLength);
                // A material name per link index keeps each link's material entry separate.
                linkProps.Material = new MaterialProperties("gcaps" + i.ToString(CultureInfo.InvariantCulture), .5f, .4f, .5f);
                linkProps.DiffuseColor = new Vector4(0.7f, 0.6f, 0.4f, 1);

                SingleShapeEntity link = new SingleShapeEntity(
                    new CapsuleShape(linkProps), new Vector3(0f, 0f, 0f));

                link.State.Pose.Position = this.State.Pose.Position;

                // The GUID suffix keeps link names unique when more than one cable exists, since
                // entity names must not collide in the simulation.
                link.State.Name = "Link" + i.ToString(CultureInfo.InvariantCulture) + ": " + Guid.NewGuid().ToString("B");
                _links.Add(link);

                InsertEntity(link);
            }
        }

        /// <summary>
        /// Joints are wired and inserted only once, on the first frame. By then the child links
        /// have been inserted and the physics engine is available. Doing it in the constructor
        /// would hand the engine entities with no physics yet.
        /// </summary>
        public override void Update(FrameUpdate update)
        {
            if (_firstUpdate)
            {
                for (int i = 0; i < _jointCount; i++)
                {
                    PhysicsJoint joint = (PhysicsJoint)_joints[i];
                    // This mirrors the anchor choice in CreateCableEntity. The index mapping must
                    // stay in step with it, or a joint would bind to the wrong body.
                    if (i > 0)
                        joint.State.Connectors[0].Entity = _links[i - 1];
                    else
                        joint.State.Connectors[0].Entity = _entity1;

                    if (i < _jointCount - 1)
                        joint.State.Connectors[1].Entity = _links[i];
                    else
                        joint.State.Connectors[1].Entity = _entity2;
                }

                // All connectors are set before any joint is inserted, so no joint goes into the
                // engine with a null entity.
                for (int i = 0; i < _jointCount; i++)
                {
                    PhysicsEngine.InsertJoint((PhysicsJoint)_joints[i]);
                }
                _firstUpdate = false;
            }

            base.Update(update);
        }
    }

    /// <summary>
    /// A Mesh entity whose physics shape is generated from its graphics mesh.
    /// 
    /// A simplified version of the mesh is tried first, then the
    /// mesh as a convex mesh and last as a triangle mesh.  Simplifying
    /// the mesh makes the simulation more efficient for collisions.
    /// </summary>
    [DataContract]
    [Description("Generates a physics collision mesh using the same exact geometry (optimized if possible) as a triangle based graphics mesh.")]
    public class MeshEntity : VisualEntity
    {
        /// <summary>
        /// Extra pose applied only when rendering. It is set to identity by the resource
        /// constructor and is never changed here.
        /// </summary>
        PhysicalModel.Pose _visibleMeshPose;

        PhysicalModel.Pose _transform;

        /// <summary>
        /// Transform applied to the mesh (physics and graphics) after loading
        /// </summary>
        [DataMember]
        public Pose Transform
        {
            get { return _transform; }
            set { _transform = value; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public MeshEntity()
        {
        }

        /// <summary>
        /// Creates a mesh entity from a mesh resource
        /// </summary>
        /// <param name="transform">asset transform</param>
        /// <param name="initialPos">the initial position</param>
        /// <param name="meshResource">Asset to load from</param>
        public MeshEntity(Microsoft.Robotics.PhysicalModel.Pose transform, Microsoft.Robotics.PhysicalModel.Vector3 initialPos, string meshResource)
        {
            // The negated transform position offsets the physics shape, and Render reuses that
            // same local pose, so graphics and physics stay aligned.
            _transform = transform;
            _visibleMeshPose = new Pose();

            this.State.Pose.Position = initialPos;
            this.State.Assets.Mesh = meshResource;
        }

        /// <summary>
        /// Initialize function for the Mesh Entity Component
        /// </summary>
        /// <param name="device">the graphics device</param>
        /// <param name="physicsEngine">the physics engine</param>
        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            // Physics is built before base initialization, because CreatePhysics loads meshes and
            // then clears them. The base call reloads them for rendering.
            CreatePhysics(device, physicsEngine);
            base.Initialize(device, physicsEngine);
        }

        private delegate Shape ShapeFactory(GraphicsDevice device);
        private void CreatePhysics(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            string originalMesh = this.State.Assets.Mesh;

            // Factories are tried in order: the "_simple" convex variant, the full mesh as convex,
            // then a triangle mesh. The first one that builds and inserts without throwing wins.
            ShapeFactory[] shapeFactories = 
            { 
                CreateSimpleConvexMesh, CreateConvexMesh, CreateTriangleMesh
            };
            for (int i = 0; i < shapeFactories.Length; ++i)
            {
                Shape shape = null;
                // On any failure the partly added primitive and loaded meshes are discarded, so
                // the next factory starts with no stale shape or mesh. If all three fail, the
                // entity is left with no physics primitive.
                try
                {
                    shape = shapeFactories[i](device);
                    shape.State.LocalPose.Position =
                        new Vector3() - _transform.Position;
                    this.State.PhysicsPrimitives.Add(shape);
                    CreateAndInsertPhysicsEntity(physicsEngine);
                }
                catch
                {
                    if (shape != null)
                        RemovePhysicsPrimitive(shape);

                    if (this.Meshes.Count > 0)
                        this.Meshes.Clear();

                    continue;
                }
                break;
            }

            // Restores the asset name in case a factory changed it. The loaded meshes are then
            // dropped so that base initialization loads the render mesh itself.
            State.Assets.Mesh = originalMesh;

            this.Meshes.Clear();
        }

        /// <summary>
        /// For example, "J1.obj" becomes "J1_simple.obj". Any directory part of the input is
        /// dropped.
        /// </summary>
        private static string FormatSimpleMesh(string normal)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0}_simple{1}", 
                Path.GetFileNameWithoutExtension(normal),
                Path.GetExtension(normal));
        }

        /// <summary>
        /// Removes by reference rather than by equality, so only the exact shape added in the
        /// failed attempt is removed.
        /// </summary>
        private void RemovePhysicsPrimitive(Shape shape)
        {
            int foundPrimitive = -1;
            for (int i = 0; i < this.State.PhysicsPrimitives.Count; ++i)
            {
                if (ReferenceEquals(this.State.PhysicsPrimitives[i], shape))
                {
                    foundPrimitive = i;
                    break;
                }
            }

            if (foundPrimitive >= 0)
                this.State.PhysicsPrimitives.RemoveAt(foundPrimitive);
        }

        private ConvexMeshShape CreateSimpleConvexMesh(GraphicsDevice device)
        {
            // The asset name is swapped only for the duration of the load. The finally block
            // restores it even when loading throws, so later factories see the original name.
            string originalMesh = this.State.Assets.Mesh; 

            this.State.Assets.Mesh = FormatSimpleMesh(originalMesh);

            try
            {
                return CreateConvexMesh(device);
            }
            finally
            {
                this.State.Assets.Mesh = originalMesh;
            }
        }

        private ConvexMeshShape CreateConvexMesh(GraphicsDevice device)
        {
            LoadResources(device);
            System.Diagnostics.Debug.Assert(this.Meshes.Count > 0,
                "Failed to load mesh resource");

            // The shape takes the first loaded mesh only. The Debug.Assert has no effect in
            // release builds, so an empty mesh list throws here instead, and CreatePhysics treats
            // that as a failed attempt.
            ConvexMeshShape shape = VisualEntityMesh.CreateConvexMeshShape(
                this.Meshes[0],
                this.State.Assets.Mesh,
                this.State.MassDensity.Mass);

            shape.ConvexMeshState.FaceCount = this.Meshes[0].FaceCount;
            shape.ConvexMeshState.VertexCount = this.Meshes[0].VertexCount;
            shape.ConvexMeshState.IndexBuffer = this.Meshes[0].IndexBufferData;
            shape.ConvexMeshState.VertexBuffer = this.Meshes[0].VertexBufferData;

            return shape;
        }

        private TriangleMeshShape CreateTriangleMesh(GraphicsDevice device)
        {
            LoadResources(device);
            System.Diagnostics.Debug.Assert(this.Meshes.Count > 0,
                "Failed to load mesh resource");

            TriangleMeshShape shape = VisualEntityMesh.CreateTriangleMeshShape(
                this.Meshes[0], 
                this.State.Assets.Mesh,
                this.State.MassDensity.Mass);

            shape.TriangleMeshState.FaceCount = this.Meshes[0].FaceCount;
            shape.TriangleMeshState.VertexCount = this.Meshes[0].VertexCount;
            shape.TriangleMeshState.IndexBuffer = this.Meshes[0].IndexBufferData;
            shape.TriangleMeshState.VertexBuffer = this.Meshes[0].VertexBufferData;

            return shape;
        }

        /// <summary>
        /// Renders the mesh with the visible mesh pose, the local pose of the physics shape and the entity pose.
        /// </summary>
        /// <param name="renderMode">the render mode</param>
        /// <param name="transforms">the matrix transforms</param>
        /// <param name="currentCamera">the current camera</param>
        public override void Render(RenderMode renderMode, MatrixTransforms transforms, CameraEntity currentCamera)
        {
            // Setup the rendering transformation
            xna.Matrix local1 = xna.Matrix.CreateFromQuaternion(TypeConversion.ToXNA(
                                                            _visibleMeshPose.Orientation)) *
                                                            xna.Matrix.CreateTranslation(TypeConversion.ToXNA(_visibleMeshPose.Position));

            // The local pose of PhysicsPrimitives[0] applies only if one of the physics factories
            // succeeded; with no primitive the mesh is drawn without that offset.
            xna.Matrix local2 = xna.Matrix.Identity;
            if (this.State.PhysicsPrimitives.Count > 0)
                local2 = xna.Matrix.CreateFromQuaternion(
                    TypeConversion.ToXNA(
                        this.State.PhysicsPrimitives[0].State.LocalPose.Orientation)) *
                    xna.Matrix.CreateTranslation(TypeConversion.ToXNA(
                        this.State.PhysicsPrimitives[0].State.LocalPose.Position));

            xna.Matrix global = xna.Matrix.CreateFromQuaternion(TypeConversion.ToXNA(
                                                            this.State.Pose.Orientation)) *
                                                        xna.Matrix.CreateTranslation(TypeConversion.ToXNA(
                                                            this.State.Pose.Position));


            // With XNA row vectors, this applies the visible mesh pose first, then the physics
            // local offset, then the entity's world pose.
            transforms.World = local1 * local2 * global;

            base.Render(renderMode, transforms, this.Meshes[0]);
        }
    }
}
