// Plain stand-in for the robotics simulation engine's own service (/simulationengine) and its proxy
// types (Microsoft.Robotics.Simulation.Engine.Proxy, Microsoft.Robotics.PhysicalModel.Proxy):
// UpdateCameraView sets the main camera, Get lists the camera, the entities and the joints.
// Not the real engine.
namespace Microsoft.Robotics.PhysicalModel.Proxy
{
    using Microsoft.Dss.Core.Attributes;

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
    }
}

namespace Microsoft.Robotics.Simulation.Engine.Proxy
{
    using System.Collections.Generic;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Dss.ServiceModel.Dssp;
    using W3C.Soap;
    using physical = Microsoft.Robotics.PhysicalModel;

    public sealed class Contract
    {
        public const string Identifier = "http://schemas.microsoft.com/robotics/2006/04/simulationengine.html";
    }

    [DataContract]
    public class CameraView
    {
        [DataMember]
        public physical.Proxy.Vector3 EyePosition { get; set; }

        [DataMember]
        public physical.Proxy.Vector3 LookAtPoint { get; set; }
    }

    [DataContract]
    public class EntityInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        /// <summary>The name of the parent entity, for a child entity.</summary>
        [DataMember]
        public string Parent { get; set; }

        [DataMember]
        public physical.Pose Pose { get; set; }

        [DataMember]
        public bool Kinematic { get; set; }
    }

    [DataContract]
    public class JointInfo
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>The names of the entities the joint connects.</summary>
        [DataMember]
        public List<string> Entities { get; set; }

        [DataMember]
        public physical.Quaternion DriveOrientation { get; set; }
    }

    [DataContract]
    public class SimulationEngineState
    {
        [DataMember]
        public CameraView Camera { get; set; }

        [DataMember]
        public List<EntityInfo> Entities { get; set; }

        [DataMember]
        public List<JointInfo> Joints { get; set; }
    }

    public class Get : Get<GetRequestType, PortSet<SimulationEngineState, Fault>>
    {
    }

    public class UpdateCameraView : Update<CameraView, PortSet<DefaultUpdateResponseType, Fault>>
    {
        public UpdateCameraView()
        {
        }

        public UpdateCameraView(CameraView body)
            : base(body)
        {
        }
    }

    [ServicePort]
    public class SimulationEnginePort : PortSet<DsspDefaultLookup, DsspDefaultDrop, Get, UpdateCameraView>
    {
        public PortSet<DefaultUpdateResponseType, Fault> UpdateCameraView(CameraView view)
        {
            UpdateCameraView update = new UpdateCameraView(view);
            Post(update);
            return update.ResponsePort;
        }
    }
}

namespace Microsoft.Robotics.Simulation.Engine
{
    using System.Collections.Generic;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Dss.ServiceModel.Dssp;
    using Microsoft.Dss.ServiceModel.DsspServiceBase;
    using Microsoft.Robotics.PhysicalModel;
    using Microsoft.Robotics.Simulation.Physics;
    using engineproxy = Microsoft.Robotics.Simulation.Engine.Proxy;
    using xna = Microsoft.Xna.Framework;

    /// <summary>The engine's service: one instance, at /simulationengine.</summary>
    [Contract(engineproxy.Contract.Identifier)]
    public partial class SimulationEngine : DsspServiceBase
    {
        [ServicePort("/simulationengine", AllowMultipleInstances = false)]
        private engineproxy.SimulationEnginePort _mainPort = new engineproxy.SimulationEnginePort();

        public SimulationEngine(DsspServiceCreationPort creationPort)
            : base(creationPort)
        {
        }

        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public void GetHandler(engineproxy.Get get)
        {
            engineproxy.SimulationEngineState state = new engineproxy.SimulationEngineState();
            state.Entities = new List<engineproxy.EntityInfo>();
            state.Joints = new List<engineproxy.JointInfo>();
            lock (_lock)
            {
                state.Camera = new engineproxy.CameraView();
                state.Camera.EyePosition = ToProxy(_mainCamera.Position);
                state.Camera.LookAtPoint = ToProxy(_mainCamera.LookAt);
                foreach (VisualEntity entity in Tree(_entities))
                {
                    engineproxy.EntityInfo info = new engineproxy.EntityInfo();
                    info.Name = entity.State.Name;
                    info.Type = entity.GetType().Name;
                    info.Parent = entity.Parent == null ? null : entity.Parent.State.Name;
                    info.Pose = entity.State.Pose;
                    info.Kinematic = entity.PhysicsEntity != null && entity.PhysicsEntity.IsKinematic;
                    state.Entities.Add(info);
                }

                foreach (PhysicsJoint joint in _physicsEngine.Joints)
                {
                    engineproxy.JointInfo info = new engineproxy.JointInfo();
                    info.Name = joint.State.Name;
                    info.Entities = new List<string>();
                    foreach (EntityJointConnector connector in joint.State.Connectors)
                    {
                        if (connector != null && connector.Entity != null)
                            info.Entities.Add(connector.Entity.State.Name);
                    }

                    info.DriveOrientation = joint.AngularDriveOrientation;
                    state.Joints.Add(info);
                }
            }

            get.ResponsePort.Post(state);
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public void UpdateCameraViewHandler(engineproxy.UpdateCameraView update)
        {
            lock (_lock)
            {
                _mainCamera.Position = new xna.Vector3(update.Body.EyePosition.X, update.Body.EyePosition.Y, update.Body.EyePosition.Z);
                _mainCamera.LookAt = new xna.Vector3(update.Body.LookAtPoint.X, update.Body.LookAtPoint.Y, update.Body.LookAtPoint.Z);
            }

            update.ResponsePort.Post(DefaultUpdateResponseType.Instance);
        }

        /// <summary>Dropping the engine's service ends the simulation: its entities and subscribers go.</summary>
        protected override void Stop()
        {
            lock (_lock)
            {
                _physicsEngine.DeleteEntities(Tree(_entities));
                _entities.Clear();
                _subscribers.Clear();
            }

            base.Stop();
        }

        private static PhysicalModel.Proxy.Vector3 ToProxy(xna.Vector3 v)
        {
            return new PhysicalModel.Proxy.Vector3(v.X, v.Y, v.Z);
        }
    }
}
