using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using W3C.Soap;
using QuariLia = Robotics.QuariLia;


using SimulatedEnvironment = Microsoft.Robotics.Services.Simulation.SimulatedEnvironment;

using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using PhysicsModel = Microsoft.Robotics.PhysicalModel;

namespace Microsoft.Robotics.Services.Simulation.CyreRo
{
    /// <summary>
    /// Simulated ABB six axis arm
    /// </summary>
    [DisplayName("Simulated ABB 6 Arm")]
    [Description("Simulated ABB 6 Arm Service - Supporting simulation of two types of robot elbows (IRB140 and IRB6620 with simple cables).")]
    [Contract(Contract.Identifier)]
    public class SimulatedABB6ArmService : DsspServiceBase
    {
        /// <summary>
        /// Main service port
        /// </summary>
        [ServicePort("/SimulatedABB6Arm", AllowMultipleInstances = true)]
        SimulatedABB6ArmOperations _mainPort = new SimulatedABB6ArmOperations();
        /// <summary>
        /// Partner service port
        /// </summary>
        [Partner("QuariLia", Contract = QuariLia.Contract.Identifier, CreationPolicy = PartnerCreationPolicy.UseExisting)]
        QuariLia.QuariLiaOperations _quariliaPort = new QuariLia.QuariLiaOperations();
        QuariLia.QuariLiaOperations _quariliaNotifyPort = new QuariLia.QuariLiaOperations();

        [Partner("SimEnv", Contract = SimulatedEnvironment.Contract.Identifier, CreationPolicy = PartnerCreationPolicy.CreateAlways)]
        SimulatedEnvironment.SimulatedEnvironmentOperations _simEnv = new SimulatedEnvironment.SimulatedEnvironmentOperations();

        [InitialStatePartner(Optional = true, ServiceUri = "ACM/Config/SimulatedABB6Arm.xml")]
        SimulatedABB6ArmState _state = null;

        VisualEntity _entity;
        SimulationEnginePort _notificationTarget;

        /// <summary>
        /// Constructor called when service is created
        /// </summary>
        /// <param name="creationPort"></param>
        public SimulatedABB6ArmService(DsspServiceCreationPort creationPort) : base(creationPort)
        {
        }

        /// <summary>
        /// Called when the service is started
        /// </summary>
        protected override void Start()
        {
            // No initial state was loaded from the config file, so defaults are created and saved;
            // with InsertEntity false the service waits for an externally inserted entity.
            if (_state == null)
            {
                _state = new SimulatedABB6ArmState();
                _state.InsertEntity = false;

                LogInfo("Store Arm State");
                SaveState(_state);// state was null.. means we have to create defaults.
            }

            if (_state.InsertEntity)
            {
                // Insert the ABB entity for rendering and physics
                // -----------------------------------------------

                RobotModel model = GetModel(_state);
                bool simulateCable = _state.SimulateCable;
                // A new physics vector is built from the state coordinates rather than passing the
                // state position object.
                PhysicsModel.Vector3 pos = new PhysicsModel.Vector3(_state.Position.X, _state.Position.Y, _state.Position.Z);
                _entity = new ABB6ArmEntity(pos, model, simulateCable);
                // The GUID suffix keeps entity names unique when several instances run, since the
                // service port allows multiple instances.
                _entity.State.Name = "ABB6Arm: " + Guid.NewGuid().ToString("B");

                // base.Start runs right after the insert request is posted, without waiting for
                // the engine to finish inserting the entity.
                SimulationEngine.GlobalInstancePort.Insert(_entity);

                // continue with service initialization
                base.Start();
            }
            else
            {
                // Listen on notification port waiting for an externally inserted entity.  e.g. the DDS Content Pipeline inserts the entity.
                _notificationTarget = new SimulationEnginePort();
                // Entities inserted before this subscription or not matching the partner list are
                // not seen, so the service only finishes starting once a matching insert
                // notification arrives.
                SimulationEngine.GlobalInstancePort.Subscribe(base.ServiceInfo.PartnerList, _notificationTarget);

                // Base.Start is deferred until the first insert notification, so the main port
                // interleave does not exist yet; a drop arriving first is handled here as
                // teardown.
                Activate(Arbiter.Interleave(
                    new TeardownReceiverGroup
                    (
                        Arbiter.Receive<InsertSimulationEntity>(false, _notificationTarget, InsertEntityNotificationHandlerFirstTime),
                        Arbiter.Receive<DsspDefaultDrop>(false, _mainPort, DropHandler)
                    ),
                    new ExclusiveReceiverGroup
                    (
                    ),
                    new ConcurrentReceiverGroup
                    (
                    )
                ));
            }


            // Joint updates are received outside the main interleave, so they can run alongside
            // exclusive handlers and may see _entity as null before insertion or after deletion.
            Activate(
                Arbiter.Receive<QuariLia.JointValuesEvent>(true, _quariliaNotifyPort, JointStreamHandler)
            );
            // The subscription is requested on both paths, before any entity may exist; events
            // that arrive while _entity is null are ignored.
            _quariliaPort.Subscribe(_quariliaNotifyPort);
        }


        /// <summary>
        /// Get the Robot Model from state
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        static RobotModel GetModel(SimulatedABB6ArmState state)
        {
            // IRB6620 is the fallback when the configured name is null, empty or unknown; parsing
            // ignores case, so "irb140" selects IRB140.
            RobotModel model = RobotModel.IRB6620;
            try
            {
                model = (RobotModel)Enum.Parse(typeof(RobotModel), state.RobotModel, true);
            }
            catch
            {
                // Stops only debug builds; release builds fall back to IRB6620 silently.
                Debug.Assert(false, "Exception");
                model = RobotModel.IRB6620;
            }
            return model;
        }

        /// <summary>
        /// JointStream Handler
        /// </summary>
        /// <param name="e"></param>
        void JointStreamHandler(QuariLia.JointValuesEvent e)
        {
            try
            {
                // Get visual entity
                if (_entity != null)
                {
                    // Entities inserted by this service or through the insert notification are
                    // always ABB6ArmEntity, so the cast holds for both start paths.
                    ABB6ArmEntity arm = (ABB6ArmEntity)_entity;
                    // Angle count and units are whatever the joint stream sends; any exception
                    // thrown while applying them is logged and the event is dropped.
                    arm.SetJointAngles(e.Body.Joints.Values);
                }
            }
            catch
            {
                Debug.Assert(false, "Exception");
                LogError("Failed to set joint values");
            }
        }

        void InsertEntityNotificationHandlerFirstTime(InsertSimulationEntity ins)
        {
            // The entity must be assigned before base.Start opens the main port, so Get and
            // Connect never run ahead of the first insert.
            InsertEntityNotificationHandler(ins);

            // continue with service initialization
            base.Start();

            // combine with existing interleave
            MainPortInterleave.CombineWith(
                new Interleave(
                    new TeardownReceiverGroup
                    (
                        Arbiter.Receive<DsspDefaultDrop>(false, _mainPort, DropHandler)
                    ),
                    new ExclusiveReceiverGroup
                    (
                         Arbiter.Receive<InsertSimulationEntity>(true, _notificationTarget, InsertEntityNotificationHandler),
                         Arbiter.Receive<DeleteSimulationEntity>(true, _notificationTarget, DeleteEntityNotificationHandler)
                    ),
                    new ConcurrentReceiverGroup
                    (
                    )
                )
            );
        }

        void InsertEntityNotificationHandler(InsertSimulationEntity ins)
        {
            // The cast throws if an entity of another type matches the subscription, so only
            // ABB6ArmEntity instances are expected through this port.
            _entity = (ABB6ArmEntity)ins.Body;
            _entity.ServiceContract = Contract.Identifier;
        }

        void DeleteEntityNotificationHandler(DeleteSimulationEntity del)
        {
            Trace.WriteLine("Delete arm entity.");
            _entity = null;
        }

        /// <summary>
        /// Handles Get messages
        /// </summary>
        /// <param name="get">the incoming Get message</param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            get.ResponsePort.Post(_state);
            yield break;
        }
        /// <summary>
        /// Handles Replace messages
        /// </summary>
        /// <param name="replace">the incoming Replace message</param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> ReplaceHandler(Replace replace)
        {
            // Only the stored state is replaced; an entity already created or inserted is left as
            // it is.
            _state = replace.Body;
            replace.ResponsePort.Post(DefaultReplaceResponseType.Instance);
            yield break;
        }

        #region Connect Handler

        /// <summary>
        /// Connect Handler
        /// </summary>
        /// <param name="connect"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> ConnectHandler(Connect connect)
        {
            // Send message to joint stream
            QuariLia.Connect connectRequest = new QuariLia.Connect();
            connectRequest.Body = new QuariLia.ConnectRequest();
            connectRequest.Body.SystemName = connect.Body.SystemName;
            connectRequest.Body.MechanicalUnit = connect.Body.MechanicalUnit;
            // The request is copied field by field because the local and joint stream Connect
            // types are separate contracts.
            _quariliaPort.Post(connectRequest);

            // Wait for the joint stream response and pass it on
            yield return Arbiter.Choice(
                    connectRequest.ResponsePort,
                    delegate(DefaultUpdateResponseType ok) 
                    {
                        connect.ResponsePort.Post(ok); 
                    },
                    delegate(Fault err) 
                    {
                        connect.ResponsePort.Post(err); 
                    }
                    );
        }

        #endregion
        #region Drop Handler
        /// <summary>
        /// Drop handler that spawns the actual drop handling
        /// </summary>
        /// <param name="drop"></param>
        public void DropHandler(DsspDefaultDrop drop)
        {
            // The drop is spawned as its own iterator so the teardown receiver in the startup
            // interleave can forward it.
            SpawnIterator<DsspDefaultDrop>(drop, DoDrop);
        }

        /// <summary>
        /// Forwards the drop to the joint stream, then performs the default drop
        /// </summary>
        /// <param name="drop"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Teardown)]
        public IEnumerator<ITask> DoDrop(DsspDefaultDrop drop)
        {
            // forward drop to abb joint stream so it can unsubscribe
            LogInfo("Sending drop to JointStream.");
            // The joint stream drop is posted without waiting for a reply before this service
            // drops itself.
            _quariliaPort.Post(new DsspDefaultDrop());

            // do the default handling after that to drop and notify subscribers
            DefaultDropHandler(drop);
            yield break;
        }
        #endregion
    }
}
