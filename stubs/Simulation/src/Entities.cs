// Plain stand-in for the robotics simulation engine's entities (Microsoft.Robotics.Simulation and
// Microsoft.Robotics.Simulation.Engine): entity states, the entity tree, shapes, lights, sky, ground
// and camera as plain data. Meshes load as blank placeholders; nothing is rendered. Not the real engine.
namespace Microsoft.Robotics.Simulation
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Robotics.PhysicalModel;
    using Microsoft.Robotics.Simulation.Physics;

    [Flags]
    public enum EntitySimulationModifiers
    {
        None = 0,
        Kinematic = 1
    }

    public class RenderingAssets
    {
        public string Mesh { get; set; }

        public string DefaultTexture { get; set; }
    }

    public class EntityState
    {
        public EntityState()
        {
            Assets = new RenderingAssets();
            MassDensity = new MassDensity();
            PhysicsPrimitives = new List<Shape>();
        }

        /// <summary>The entity's world pose (a field, so its parts can be set).</summary>
        public Pose Pose = new Pose();

        public string Name { get; set; }

        public RenderingAssets Assets { get; set; }

        public MassDensity MassDensity { get; set; }

        public EntitySimulationModifiers Flags { get; set; }

        public List<Shape> PhysicsPrimitives { get; private set; }
    }

    public class Entity
    {
        public Entity()
        {
            State = new EntityState();
        }

        public EntityState State { get; set; }

        public EntityState EntityState
        {
            get { return State; }
            set { State = value; }
        }

        /// <summary>The contract of the service that drives this entity.</summary>
        public string ServiceContract { get; set; }
    }
}

namespace Microsoft.Robotics.Simulation.Engine
{
    using System.Collections.Generic;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Robotics.PhysicalModel;
    using Microsoft.Robotics.Simulation.Physics;
    using Microsoft.Xna.Framework.Graphics;
    using xna = Microsoft.Xna.Framework;

    public class FrameUpdate
    {
        /// <summary>Seconds since the previous frame.</summary>
        public double ElapsedTime { get; set; }

        /// <summary>Seconds since the engine's first frame.</summary>
        public double ApplicationTime { get; set; }
    }

    public enum RenderMode
    {
        Normal
    }

    public class MatrixTransforms
    {
        public xna.Matrix World { get; set; }
    }

    public struct ColorValue
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public ColorValue(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
    }

    public class RenderingMaterial
    {
        public ColorValue DiffuseColor { get; set; }
    }

    /// <summary>A loaded mesh: here always a blank placeholder with one material and no geometry.</summary>
    public class VisualEntityMesh
    {
        public VisualEntityMesh(string name, ColorValue diffuseColor)
        {
            Name = name;
            IndexBufferData = new int[0];
            VertexBufferData = new float[0];
            RenderingMaterial material = new RenderingMaterial();
            material.DiffuseColor = diffuseColor;
            RenderingMaterials = new List<RenderingMaterial>();
            RenderingMaterials.Add(material);
        }

        public string Name { get; private set; }

        public int FaceCount { get; set; }

        public int VertexCount { get; set; }

        public int[] IndexBufferData { get; set; }

        public float[] VertexBufferData { get; set; }

        public List<RenderingMaterial> RenderingMaterials { get; private set; }

        public static ConvexMeshShape CreateConvexMeshShape(VisualEntityMesh mesh, string name, float mass)
        {
            return new ConvexMeshShape(new MeshShapeProperties(name, mass));
        }

        public static TriangleMeshShape CreateTriangleMeshShape(VisualEntityMesh mesh, string name, float mass)
        {
            return new TriangleMeshShape(new MeshShapeProperties(name, mass));
        }
    }

    /// <summary>An entity of the scene: state, child entities, placeholder meshes and physics.</summary>
    [DataContract]
    public class VisualEntity : Entity
    {
        private readonly List<VisualEntity> _children = new List<VisualEntity>();

        public VisualEntity()
        {
            Meshes = new List<VisualEntityMesh>();
        }

        public VisualEntity Parent { get; private set; }

        /// <summary>A copy of the child entities.</summary>
        public List<VisualEntity> Children
        {
            get { lock (_children) return new List<VisualEntity>(_children); }
        }

        public List<VisualEntityMesh> Meshes { get; private set; }

        public PhysicsEntity PhysicsEntity { get; set; }

        public PhysicsEngine PhysicsEngine { get; set; }

        /// <summary>True once the engine has initialized this entity.</summary>
        public bool IsInitialized { get; internal set; }

        /// <summary>Tasks posted here run at the next frame.</summary>
        public Port<ITask> DeferredTaskQueue
        {
            get { return SimulationEngine.DeferredTasks; }
        }

        /// <summary>The position of <see cref="EntityState.Pose"/>, as an XNA vector.</summary>
        public xna.Vector3 Position
        {
            get { return TypeConversion.ToXNA(State.Pose.Position); }
            set { State.Pose.Position = TypeConversion.FromXNA(value); }
        }

        /// <summary>Adds a child; if this entity is already in the engine, the child is initialized at once.</summary>
        public void InsertEntity(VisualEntity entity)
        {
            lock (_children)
                _children.Add(entity);
            entity.Parent = this;
            if (IsInitialized)
                SimulationEngine.InitializeTree(entity);
        }

        public virtual void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            PhysicsEngine = physicsEngine;
            if (Meshes.Count == 0)
                LoadResources(device);
            if (PhysicsEntity == null && State.PhysicsPrimitives.Count > 0)
                CreateAndInsertPhysicsEntity(physicsEngine);
        }

        /// <summary>Updates the child entities.</summary>
        public virtual void Update(FrameUpdate update)
        {
            foreach (VisualEntity child in Children)
                child.Update(update);
        }

        public virtual void Render(RenderMode renderMode, MatrixTransforms transforms, CameraEntity currentCamera)
        {
        }

        protected void Render(RenderMode renderMode, MatrixTransforms transforms, VisualEntityMesh mesh)
        {
        }

        /// <summary>
        /// Loads the meshes as blank placeholders: one for the mesh asset, or else one per physics
        /// shape, coloured like the shape. No file is read.
        /// </summary>
        public void LoadResources(GraphicsDevice device)
        {
            Meshes.Clear();
            if (!string.IsNullOrEmpty(State.Assets.Mesh))
            {
                Meshes.Add(new VisualEntityMesh(State.Assets.Mesh, new ColorValue(1, 1, 1, 1)));
                return;
            }

            foreach (Shape shape in State.PhysicsPrimitives)
            {
                Vector4 c = shape.State.DiffuseColor;
                Meshes.Add(new VisualEntityMesh(shape.State.Name, new ColorValue(c.X, c.Y, c.Z, c.W)));
            }
        }

        /// <summary>Makes the physics entity from the physics primitives and inserts it into the physics engine.</summary>
        public void CreateAndInsertPhysicsEntity(PhysicsEngine physicsEngine)
        {
            PhysicsEngine = physicsEngine;
            PhysicsEntity = physicsEngine.InsertEntity(this, State.PhysicsPrimitives.ToArray());
            PhysicsEntity.IsKinematic = (State.Flags & EntitySimulationModifiers.Kinematic) != 0;
        }
    }

    /// <summary>An entity made of one shape.</summary>
    [DataContract]
    public class SingleShapeEntity : VisualEntity
    {
        private Shape _shape;

        public SingleShapeEntity()
        {
        }

        public SingleShapeEntity(Shape shape, Vector3 initialPos)
        {
            _shape = shape;
            State.Pose.Position = initialPos;
        }

        public BoxShape BoxShape
        {
            get { return _shape as BoxShape; }
            set { _shape = value; }
        }

        public SphereShape SphereShape
        {
            get { return _shape as SphereShape; }
            set { _shape = value; }
        }

        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            if (_shape != null && !State.PhysicsPrimitives.Contains(_shape))
                State.PhysicsPrimitives.Add(_shape);
            base.Initialize(device, physicsEngine);
        }
    }

    /// <summary>A camera: its eye is the entity's position.</summary>
    public class CameraEntity : VisualEntity
    {
        public xna.Vector3 LookAt { get; set; }
    }

    public enum LightSourceEntityType
    {
        Directional,
        Point,
        Spot
    }

    public class LightSourceEntity : VisualEntity
    {
        public LightSourceEntityType Type { get; set; }

        public Vector4 Color { get; set; }

        public bool CastsShadows { get; set; }

        public Vector3 Direction { get; set; }
    }

    /// <summary>The ground.</summary>
    public class HeightFieldEntity : VisualEntity
    {
        public HeightFieldEntity(string name, string textureName, MaterialProperties material)
        {
            State.Name = name;
            State.Assets.DefaultTexture = textureName;
            Material = material;
        }

        public MaterialProperties Material { get; set; }
    }

    public class SkyEntity : VisualEntity
    {
        public SkyEntity(string visualTexture, string lightingTexture)
        {
            VisualTexture = visualTexture;
            LightingTexture = lightingTexture;
        }

        public string VisualTexture { get; set; }

        public string LightingTexture { get; set; }
    }
}
