// Plain stand-in for the robotics simulation engine's physics (Microsoft.Robotics.Simulation.Physics):
// shapes, joints and a physics engine that only records what is set on it and can be handed a
// contact. No physics is simulated. Not the real engine.
namespace Microsoft.Robotics.Simulation.Physics
{
    using System.Collections.Generic;
    using Microsoft.Ccr.Core;
    using Microsoft.Robotics.PhysicalModel;
    using Microsoft.Robotics.Simulation.Engine;

    public class Shape
    {
        public Shape(ShapeProperties state)
        {
            State = state;
        }

        public ShapeProperties State { get; private set; }
    }

    public class BoxShape : Shape
    {
        public BoxShape(BoxShapeProperties state)
            : base(state)
        {
        }
    }

    public class SphereShape : Shape
    {
        public SphereShape(SphereShapeProperties state)
            : base(state)
        {
        }
    }

    public class CapsuleShape : Shape
    {
        public CapsuleShape(CapsuleShapeProperties state)
            : base(state)
        {
        }
    }

    public class ConvexMeshShape : Shape
    {
        public ConvexMeshShape(MeshShapeProperties state)
            : base(state)
        {
        }

        public MeshShapeProperties ConvexMeshState
        {
            get { return (MeshShapeProperties)State; }
        }
    }

    public class TriangleMeshShape : Shape
    {
        public TriangleMeshShape(MeshShapeProperties state)
            : base(state)
        {
        }

        public MeshShapeProperties TriangleMeshState
        {
            get { return (MeshShapeProperties)State; }
        }
    }

    public enum ContactNotificationStage
    {
        Started,
        Sustained,
        Finished
    }

    /// <summary>A contact of a physics entity with another one.</summary>
    public class EntityContactNotification
    {
        public ContactNotificationStage Stage { get; set; }

        /// <summary>The entities in contact (set by <see cref="PhysicsEntity.RaiseContact"/> when left empty).</summary>
        public PhysicsEntity[] PhysicsEntities { get; set; }
    }

    /// <summary>The physics body of an entity: records the kinematic flag and the forces applied.</summary>
    public class PhysicsEntity
    {
        private readonly List<Vector3> _forces = new List<Vector3>();
        private readonly List<Port<EntityContactNotification>> _contactPorts = new List<Port<EntityContactNotification>>();

        public PhysicsEntity(VisualEntity entity, Shape[] shapes)
        {
            Entity = entity;
            Shapes = shapes;
        }

        public VisualEntity Entity { get; private set; }

        public Shape[] Shapes { get; private set; }

        public bool IsKinematic { get; set; }

        public void ApplyForce(Vector3 force, bool applyInWorldSpace)
        {
            lock (_forces)
                _forces.Add(force);
        }

        /// <summary>Every force applied so far, in order.</summary>
        public Vector3[] AppliedForces
        {
            get { lock (_forces) return _forces.ToArray(); }
        }

        public void SubscribeForContacts(Port<EntityContactNotification> notificationPort)
        {
            lock (_contactPorts)
                _contactPorts.Add(notificationPort);
        }

        /// <summary>Hands a contact to this entity: posts it to every port subscribed for contacts.</summary>
        public void RaiseContact(EntityContactNotification contact)
        {
            if (contact.PhysicsEntities == null)
                contact.PhysicsEntities = new PhysicsEntity[] { this };
            Port<EntityContactNotification>[] ports;
            lock (_contactPorts)
                ports = _contactPorts.ToArray();
            foreach (Port<EntityContactNotification> port in ports)
                port.Post(contact);
        }
    }

    public class Joint
    {
        public Joint(JointProperties state)
        {
            State = state;
        }

        public JointProperties State { get; private set; }
    }

    /// <summary>A joint of the physics engine: records the angular drive orientation set on it.</summary>
    public class PhysicsJoint : Joint
    {
        private Quaternion _driveOrientation;

        private PhysicsJoint(JointProperties state)
            : base(state)
        {
            if (state.Angular != null)
                _driveOrientation = state.Angular.DriveTargetOrientation;
        }

        public static PhysicsJoint Create(JointProperties state)
        {
            return new PhysicsJoint(state);
        }

        public void SetAngularDriveOrientation(Quaternion orientation)
        {
            lock (this)
                _driveOrientation = orientation;
        }

        /// <summary>The last orientation set by SetAngularDriveOrientation (at first the drive target of its properties).</summary>
        public Quaternion AngularDriveOrientation
        {
            get { lock (this) return _driveOrientation; }
        }
    }

    /// <summary>Records the physics entities and joints inserted into it.</summary>
    public class PhysicsEngine
    {
        private readonly List<PhysicsEntity> _entities = new List<PhysicsEntity>();
        private readonly List<PhysicsJoint> _joints = new List<PhysicsJoint>();

        public PhysicsEntity InsertEntity(VisualEntity entity, Shape[] shapes)
        {
            PhysicsEntity physicsEntity = new PhysicsEntity(entity, shapes);
            lock (this)
                _entities.Add(physicsEntity);
            return physicsEntity;
        }

        public void InsertJoint(PhysicsJoint joint)
        {
            lock (this)
                _joints.Add(joint);
        }

        /// <summary>Removes the physics entities of the given entities and the joints connected to them.</summary>
        public void DeleteEntities(ICollection<VisualEntity> entities)
        {
            lock (this)
            {
                _entities.RemoveAll(delegate(PhysicsEntity e) { return entities.Contains(e.Entity); });
                _joints.RemoveAll(delegate(PhysicsJoint j)
                {
                    foreach (EntityJointConnector connector in j.State.Connectors)
                    {
                        if (connector != null && entities.Contains(connector.Entity))
                            return true;
                    }

                    return false;
                });
            }
        }

        public PhysicsEntity[] Entities
        {
            get { lock (this) return _entities.ToArray(); }
        }

        public PhysicsJoint[] Joints
        {
            get { lock (this) return _joints.ToArray(); }
        }
    }
}
