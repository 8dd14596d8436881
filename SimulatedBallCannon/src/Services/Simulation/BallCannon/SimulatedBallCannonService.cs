using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Services.Simulation.SimulatedEnvironment;
using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace Microsoft.Robotics.Services.Simulation.BallCannon
{
    /// <summary>
    /// Simulated Ball Cannon service.
    /// </summary>
    [DisplayName("Simulated Ball Cannon")]
    [Description("Simulated Ball Cannon Service - A simple two axis ball cannon.")]
    [Contract(Contract.Identifier)]
    public class SimulatedBallCannonService : DsspServiceBase
    {
        /// <summary>
        /// Main service port
        /// </summary>
        [ServicePort("/SimulatedBallCannon", AllowMultipleInstances=true)]
        private SimulatedBallCannonOperations _mainPort = new SimulatedBallCannonOperations();

        /// <summary>
        /// Simulated environment partner.
        /// </summary>
        [Partner("SimEnv", Contract = Microsoft.Robotics.Services.Simulation.SimulatedEnvironment.Contract.Identifier, CreationPolicy=PartnerCreationPolicy.CreateAlways)]
        SimulatedEnvironmentOperations _simEnv = new SimulatedEnvironmentOperations();

        /// <summary>
        /// Ball cannon private copy of state - saved and restored to initialize the entity.
        /// </summary>
        [InitialStatePartner(Optional = true, ServiceUri = "MIMETO/Config/SimulatedBallCannon.xml")]
        private SimulatedBallCannonState _state;

        /// <summary>
        /// Visual entity created from state.
        /// </summary>
        VisualEntity _entity = null;

        /// <summary>
        /// Handles subscribe responses from the SimulationEngine.
        /// </summary>
        /// <remarks>
        /// This CCR port must be used to reissue a subscribe request to the
        /// SimulationEngine when the subscription for this service changes.
        /// </remarks>
        SimulationEnginePort _notificationTarget = null;

        /// <summary>
        /// Counter used to give each inserted ball cannon a unique name.
        /// </summary>
        private static int EntityCounter = 1;

        /// <summary>
        /// Constructor
        /// </summary>
        public SimulatedBallCannonService(DsspServiceCreationPort creationPort) :
                base(creationPort)
        {
        }

        /// <summary>
        /// Service Start
        /// </summary>        
        protected override void Start()
        {
            //if no input is given to us, create a default entity
            if (_state == null)
            {
                // initialize the ball cannon state
                _state = new SimulatedBallCannonState();
                // Defaults keep InsertEntity false, so a service started without a configuration
                // file attaches to an existing cannon rather than creating one.
                _state.InsertEntity = false;
                _state.Position = new Coordinate(0, 0, 0);
                _state.ElevationAngle = 0;
                _state.RotationAngle = 0;
                _state.FirePower = 250;

                // save the state
                base.LogInfo("Store ball cannon state.");
                // Saving right away writes these defaults to the configuration file, so later
                // starts read them as the initial state.
                SaveState(_state);
            }

            // When InsertEntity is false the service does not create a cannon but waits for the
            // engine to report one named in its partner list, so _entity stays null until then.
            if(_state.InsertEntity == true)
            {
                // The state holds a Coordinate; the entity takes an XNA Vector3 built from the
                // same three values.
                Vector3 position = new Vector3(_state.Position.X, _state.Position.Y, _state.Position.Z);

                // create a ball cannon with given cannon radius and ball radius
                BallCannonEntity entity = new BallCannonEntity(position, _state.Texture, _state.BallRadius);
                // Ball settings are copied onto the entity before insertion so the first shot
                // already uses them.
                entity.BallLifeRange = _state.BallLifeRange;
                entity.BallMass = _state.BallMass;
                entity.BallTexture = _state.BallTexture;
                entity.FirePower = _state.FirePower;
                _entity = entity;

                // Colors are stored as separate channels in state and converted here to Vector4 in
                // red, green, blue, alpha order.
                Vector4 color = new Vector4(_state.DiffuseColor.Red, _state.DiffuseColor.Green,
                    _state.DiffuseColor.Blue, _state.DiffuseColor.Alpha);

                Vector4 ballColor = new Vector4(_state.BallDiffuseColor.Red, _state.BallDiffuseColor.Green,
                    _state.BallDiffuseColor.Blue, _state.BallDiffuseColor.Alpha);

                entity.Color = color;
                entity.BallColor = ballColor;

                // Give the entity a new name
                _entity.State.Name = "BallCannon" + Interlocked.Increment(ref EntityCounter).ToString(CultureInfo.InvariantCulture);

                // Send an insert request to the simulation engine.
                SimulationEngine.GlobalInstancePort.Insert(_entity);

                // Call base last in case overriding class has already checked for subscription via the partner list
                base.Start();

                // Set elevation and rotation angles as given by the Ball Cannon's state.
                if(_state.ElevationAngle != 0)
                entity.SetElevationAngle( _state.ElevationAngle );
                // A zero angle is skipped, so the entity keeps its own initial orientation unless
                // state asks for a non-zero angle.
                if(_state.RotationAngle != 0)
                entity.SetRotationAngle( _state.RotationAngle );
            }
            else
            {
                // Attaching to an existing cannon: the partner list names the entity, and the
                // simulation engine posts insert and delete notifications for it to this port.
                _notificationTarget = new SimulationEnginePort();

                // subscribe to the simulation engine
                SimulationEngine.GlobalInstancePort.Subscribe(
                ServiceInfo.PartnerList,
                _notificationTarget);

                // Until the first insert notification arrives, only that notification or a drop is
                // received; handlers on the main port wait until base.Start runs in
                // InsertEntityNotificationHandlerFirstTime.
                Activate(Arbiter.Interleave(
                    new TeardownReceiverGroup
                    (
                        Arbiter.Receive<InsertSimulationEntity>(false,
                            _notificationTarget, InsertEntityNotificationHandlerFirstTime),
                        Arbiter.Receive<DsspDefaultDrop>(false, _mainPort, DefaultDropHandler)
                    ),
                    new ExclusiveReceiverGroup(),
                    new ConcurrentReceiverGroup()
                ));
            }
        }

        /// <summary>
        /// Notification Handler First Time
        /// </summary>
        /// <param name="ins"></param>
        void InsertEntityNotificationHandlerFirstTime(InsertSimulationEntity ins)
        {
            // call the original handler
            InsertEntityNotificationHandler(ins);

            // Call base last in case overriding class has already checked for subscription via the partner list
            base.Start();

            // restore base functionality
            base.MainPortInterleave.CombineWith(Arbiter.Interleave(
                new TeardownReceiverGroup
                (               
                ),
                new ExclusiveReceiverGroup
                (
                    Arbiter.Receive<InsertSimulationEntity>(true, _notificationTarget, InsertEntityNotificationHandler),
                    Arbiter.Receive<DeleteSimulationEntity>(true, _notificationTarget, DeleteEntityNotificationHandler)
                ),
                new ConcurrentReceiverGroup()
            ));
        }

        /// <summary>
        /// Notification Handler
        /// </summary>
        /// <param name="ins"></param>
        void InsertEntityNotificationHandler(InsertSimulationEntity ins)
        {
            // The cast throws if the partner entity is not a BallCannonEntity; every handler below
            // assumes _entity has this type.
            _entity = (BallCannonEntity)ins.Body;
            // Setting the contract links the entity back to this service type in the simulation.
            _entity.ServiceContract = "http://schemas.example/robotics/simulatedballcannon.html";
        }

        /// <summary>
        /// Delete Entity Notification Handler
        /// </summary>
        /// <param name="del"></param>
        void DeleteEntityNotificationHandler(DeleteSimulationEntity del)
        {
            // After the entity is deleted, Fire and the setters find _entity null and reply with
            // a fault.
            _entity = null;
        }

        /// <summary>
        /// Handle Get requests
        /// </summary>
        /// <param name="get"></param>
        /// <returns></returns>
        [ServiceHandler(Behavior = ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            // The live state object is posted, not a copy, so readers see later setter changes.
            get.ResponsePort.Post(_state);
            yield break;
        }

        /// <summary>
        /// Fire Handler.
        /// </summary>
        /// <param name="update"></param>
        /// <returns></returns>
        [ServiceHandler(Behavior = ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> FireHandler(Fire update)
        {
            // With no entity, the reply is a fault.
            if (_entity != null)
            {
                BallCannonEntity entity = (BallCannonEntity)_entity;
                entity.Fire();
                update.ResponsePort.Post(DefaultUpdateResponseType.Instance);
            }
            else
                update.ResponsePort.Post(NoEntityFault());
            yield break;
        }

        /// <summary>
        /// Set Elevation Angle Handler.
        /// </summary>
        /// <param name="update"></param>
        /// <returns></returns>
        [ServiceHandler(Behavior = ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> SetElevationAngleHandler(SetElevationAngle update)
        {
			try
			{
				if (_entity != null)
				{
					BallCannonEntity entity = (BallCannonEntity)_entity;
					// State is written after the entity call, so if SetElevationAngle throws, the
					// saved elevation keeps its old value.
					entity.SetElevationAngle(update.Body.ElevationAngle);
					_state.ElevationAngle = update.Body.ElevationAngle;
					update.ResponsePort.Post(DefaultUpdateResponseType.Instance);
				}
				else
					update.ResponsePort.Post(NoEntityFault());
			}
			catch (Exception e)
			{
				update.ResponsePort.Post(W3C.Soap.Fault.FromException(e));
			}

            // The state is saved even when _entity is null or the update threw; in those cases the
            // saved values are unchanged because _state is only written after the entity call.
            yield return Arbiter.Choice(SaveState(_state),
                delegate(DefaultReplaceResponseType success)
                {
                },
                delegate(W3C.Soap.Fault fault)
                {
                    base.LogError(null, "Unable to store ball cannon state.", fault);
                }
            );

            yield break;
        }

        /// <summary>
        /// Set Rotation Angle Handler
        /// </summary>
        /// <param name="update"></param>
        /// <returns></returns>
        [ServiceHandler(Behavior = ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> SetRotationAngleHandler(SetRotationAngle update)
        {
			try
			{
				if (_entity != null)
				{
					BallCannonEntity entity = (BallCannonEntity)_entity;
					// State is written after the entity call, so a throwing SetRotationAngle
					// leaves the old rotation in the saved state.
					entity.SetRotationAngle(update.Body.RotationAngle);
					_state.RotationAngle = update.Body.RotationAngle;
					update.ResponsePort.Post(DefaultUpdateResponseType.Instance);
				}
				else
					update.ResponsePort.Post(NoEntityFault());
			}
			catch (Exception e)
			{
				update.ResponsePort.Post(W3C.Soap.Fault.FromException(e));
			}

            yield return Arbiter.Choice(SaveState(_state),
                delegate(DefaultReplaceResponseType success)
                {
                },
                delegate(W3C.Soap.Fault fault)
                {
                    base.LogError(null, "Unable to store ball cannon state.", fault);
                }
            );

            yield break;
        }

        /// <summary>
        /// Set Fire Power Handler
        /// </summary>
        /// <param name="update"></param>
        /// <returns></returns>
        [ServiceHandler(Behavior = ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> SetFirePowerHandler(SetFirePower update)
        {
			try
			{
				if (_entity != null)
				{
					BallCannonEntity entity = (BallCannonEntity)_entity;
					// Fire power is kept in state and entity alike so the next start restores it
					// through entity.FirePower; the state takes it once the entity has.
					entity.FirePower = update.Body.FirePower;
					_state.FirePower = update.Body.FirePower;
					update.ResponsePort.Post(DefaultUpdateResponseType.Instance);
				}
				else
					update.ResponsePort.Post(NoEntityFault());
			}
			catch (Exception e)
			{
				update.ResponsePort.Post(W3C.Soap.Fault.FromException(e));
			}

            yield return Arbiter.Choice(SaveState(_state),
                delegate(DefaultReplaceResponseType success)
                {
                },
                delegate(W3C.Soap.Fault fault)
                {
                    base.LogError(null, "Unable to store ball cannon state.", fault);
                }
            );

            yield break;
        }

        /// <summary>
        /// The reply to Fire and the setters while no cannon entity is attached.
        /// </summary>
        static W3C.Soap.Fault NoEntityFault()
        {
            return W3C.Soap.Fault.FromException(new InvalidOperationException("No ball cannon entity"));
        }
    }
}
