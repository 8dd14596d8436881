using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.PhysicalModel.Proxy;
using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using engineproxy = Microsoft.Robotics.Simulation.Engine.Proxy;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using W3C.Soap;

namespace Microsoft.Robotics.Services.Simulation.SimulatedEnvironment
{
    /// <summary>
    /// Simulation Environment Service
    /// </summary>
    [Contract(Contract.Identifier)]
    [DisplayName("Simulated Environment")]
    [Description("Simulation Environment Service - Service that makes it easy, from within VPL, to create an environment with floor and sky in the simulation engine.")]
    public class SimulatedEnvironmentService : DsspServiceBase
    {
        /// <summary>
        /// _state
        /// </summary>
        [ServiceState]
        [InitialStatePartner(Optional = true, ServiceUri = "ACM/Config/SimulatedEnvironment.xml")]
        private SimulatedEnvironmentState _state;

        /// <summary>
        /// _mainPort
        /// </summary>
		[ServicePort("/simulatedenvironment", AllowMultipleInstances = false)]
        private SimulatedEnvironmentOperations _mainPort = new SimulatedEnvironmentOperations();

        /// <summary>
        /// _engine - This partner is required to use the functions in the partner service.
        /// </summary>
        [Partner("Engine", Contract = Microsoft.Robotics.Simulation.Engine.Proxy.Contract.Identifier, CreationPolicy = PartnerCreationPolicy.UseExistingOrCreate)]
        private engineproxy.SimulationEnginePort _engine = new engineproxy.SimulationEnginePort();

        /// <summary>
        /// Service Constructor
        /// </summary>
        public SimulatedEnvironmentService(DsspServiceCreationPort creationPort) : 
                base(creationPort)
        {
        }

        /// <summary>
        /// Service Start
        /// </summary>
        protected override void Start()
        {
            // No configuration file was loaded. Saving the new empty state creates the file, and
            // its zero and empty values then select the defaults below.
            if (_state == null)
            {
                // Create the state
                _state = new SimulatedEnvironmentState();

                // Update the configuration file if it wasn't loaded in from a file.
                LogInfo("Store Simulated Environment State");
                // The save is not awaited. Start goes on building the scene whether or not the
                // file was written.
                base.SaveState(_state);
            }

            //Insert Default Camera Settings
            engineproxy.CameraView camView = new engineproxy.CameraView();
            Microsoft.Robotics.PhysicalModel.Proxy.Vector3 lookAtPoint;
            Microsoft.Robotics.PhysicalModel.Proxy.Vector3 eyePosition;

            // Partner or default camera view
            if (_state.CameraLookAtPoint.Equals(Coordinate.Zero) && _state.CameraPosition.Equals(Coordinate.Zero))
            {
                // default camera
                lookAtPoint = new Microsoft.Robotics.PhysicalModel.Proxy.Vector3(-41.48f, -16.85f, -111.93f);
                eyePosition = new Microsoft.Robotics.PhysicalModel.Proxy.Vector3(6.77f, 1.86f, 9.21f);
            }
            else
            {
                // use partner camera as view
                lookAtPoint = new Microsoft.Robotics.PhysicalModel.Proxy.Vector3(_state.CameraLookAtPoint.X, _state.CameraLookAtPoint.Y, _state.CameraLookAtPoint.Z);
                eyePosition = new Microsoft.Robotics.PhysicalModel.Proxy.Vector3(_state.CameraPosition.X, _state.CameraPosition.Y, _state.CameraPosition.Z);
            }

            // The camera is sent through the engine partner, not the global port, so the engine
            // partner must be available for the view to change.
            camView.LookAtPoint = lookAtPoint;
            camView.EyePosition = eyePosition;
            // Update the camera view
            _engine.UpdateCameraView(camView);

            // Default Sun direction and position or from Partner
            Microsoft.Robotics.PhysicalModel.Vector3 sunDirection;
            Microsoft.Xna.Framework.Vector3 sunPosition;

            //Check if the direction and position are both zero as well as the direction equaling zero so the srv file doesnt break the position
            if (_state.SunDirection.Equals(Coordinate.Zero) && _state.SunPosition.Equals(Coordinate.Zero))
            {
                // Default Sun - from west to east in a low sun light.
                sunDirection = new Microsoft.Robotics.PhysicalModel.Vector3(-0.38f, -0.78f, -0.49f);
                sunPosition = new Microsoft.Xna.Framework.Vector3(0, 3, 3);
            }
            else
            {
                // Use setting from Partner - Configuration file SimulatedEnvironment.xml.
                sunDirection = new Microsoft.Robotics.PhysicalModel.Vector3(_state.SunDirection.X, _state.SunDirection.Y, _state.SunDirection.Z);
                sunPosition = new Microsoft.Xna.Framework.Vector3(_state.SunPosition.X, _state.SunPosition.Y, _state.SunPosition.Z);

            }

            // Create Sun
            SpawnIterator<string, Microsoft.Robotics.PhysicalModel.Vector3, Microsoft.Xna.Framework.Vector3>("sun", sunDirection, sunPosition, UpdateSun);

            string textureName;
            // update ground **//
            if (string.IsNullOrEmpty(_state.GroundTexture))
            {
                // default
                textureName = "WoodFloor.dds";
            }
            else
            {
                // from state
                textureName = _state.GroundTexture;
            }
            //Create simple ground
            SpawnIterator<string, string>("simple ground", textureName, UpdateGround);

            // update sky **//
            string lightTextureName;
            if (string.IsNullOrEmpty(_state.SkyLightingTexture))
            {
                // default
                lightTextureName = "sky_diff.dds";
            }
            else
            {
                // from state
                lightTextureName = _state.SkyLightingTexture;
            }

            // update visual **//
            string visualTextureName;
            if (string.IsNullOrEmpty(_state.SkyVisualTexture))
            {
                // default
                visualTextureName = "sky.dds";
            }
            else
            {
                // from state
                visualTextureName = _state.SkyVisualTexture;
            }

            //Create
            SpawnIterator<string, string, string>("sky", lightTextureName, visualTextureName, UpdateSky);

            // Call the base start function
            base.Start();
        }

        /// <summary>
        /// Handles Get requestis on the main port
        /// </summary>
        /// <param name="get">Get Request to service</param>
        /// <returns>IEnumerator</returns>
        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            // Returns the live state object, including the entity list that the update iterators
            // change.
            get.ResponsePort.Post(_state);
            yield break;
        }

        /// <summary>
        /// Handles replace requests on the main port
        /// </summary>
        /// <param name="replace">Replace request to the service</param>
        /// <returns>IEnumerator</returns>
        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> ReplaceHandler(Replace replace)
        {
            Microsoft.Robotics.PhysicalModel.Vector3 sunDirection;
            Microsoft.Xna.Framework.Vector3 sunPosition;
            engineproxy.CameraView camView;
            Microsoft.Robotics.PhysicalModel.Proxy.Vector3 lookAtPoint;
            Microsoft.Robotics.PhysicalModel.Proxy.Vector3 eyePosition;
            
            // Flag to know if any change in the configuration have been made.
            bool save = false;
            
            // Case is ignored, so changing only the letter case of the texture name is not applied
            // or saved. An empty or null new texture keeps the current ground.
            if (!_state.GroundTexture.Equals(replace.Body.GroundTexture, StringComparison.CurrentCultureIgnoreCase) && !string.IsNullOrEmpty(replace.Body.GroundTexture))
            {
                //Update
                save = true;
                
                // Update the state
                _state.GroundTexture = replace.Body.GroundTexture;

                // Update ground entity - direct update / set new ground
                SpawnIterator<string, string>("simple ground", replace.Body.GroundTexture, UpdateGround);
            }

            //Change Sky
            if ((!_state.SkyLightingTexture.Equals(replace.Body.SkyLightingTexture, StringComparison.CurrentCultureIgnoreCase) || !_state.SkyVisualTexture.Equals( replace.Body.SkyVisualTexture , StringComparison.CurrentCultureIgnoreCase )) && (!string.IsNullOrEmpty(replace.Body.SkyLightingTexture) && !string.IsNullOrEmpty(replace.Body.SkyVisualTexture)))
            {
                save = true;

                // Update the state
                _state.SkyLightingTexture = replace.Body.SkyLightingTexture;
                _state.SkyVisualTexture = replace.Body.SkyVisualTexture;

                // Update sky entity - direct update / set new sky
                SpawnIterator<string, string, string>("sky", replace.Body.SkyLightingTexture, replace.Body.SkyVisualTexture, UpdateSky);
            }
            
            //change sun
            if (replace.Body.SunDirection != null && replace.Body.SunPosition != null)
            {
                // When sun has been set to zero
                if (!(_state.SunDirection.Equals(replace.Body.SunDirection) && _state.SunPosition.Equals(replace.Body.SunPosition)) && !(replace.Body.SunDirection.Equals(Coordinate.Zero) && replace.Body.SunPosition.Equals(Coordinate.Zero)))
                {
                    save = true;

                    // Update the state
                    _state.SunDirection = replace.Body.SunDirection;
                    _state.SunPosition = replace.Body.SunPosition;

                    //Direction
                    sunDirection = new Microsoft.Robotics.PhysicalModel.Vector3(_state.SunDirection.X, _state.SunDirection.Y, _state.SunDirection.Z);
                    //Positions
                    sunPosition = new Microsoft.Xna.Framework.Vector3(_state.SunPosition.X, _state.SunPosition.Y, _state.SunPosition.Z);

                    // Create Sun
                    SpawnIterator<string, Microsoft.Robotics.PhysicalModel.Vector3, Microsoft.Xna.Framework.Vector3>("sun", sunDirection, sunPosition, UpdateSun);
                }
            }

            //Change Camera
            if (replace.Body.CameraLookAtPoint != null && replace.Body.CameraPosition != null)
            {
                // When camera has been set to zero
                if (!(_state.CameraLookAtPoint.Equals(replace.Body.CameraLookAtPoint) && _state.CameraPosition.Equals(replace.Body.CameraPosition)) && !(replace.Body.CameraLookAtPoint.Equals(Coordinate.Zero) && replace.Body.CameraPosition.Equals(Coordinate.Zero)))
                {
                    save = true;

                    // Update the state
                    camView = new engineproxy.CameraView();
                    // The request's coordinate objects are stored directly in the state, not
                    // copied.
                    _state.CameraLookAtPoint = replace.Body.CameraLookAtPoint;
                    _state.CameraPosition = replace.Body.CameraPosition;

                    // Update Camera
                    lookAtPoint = new Microsoft.Robotics.PhysicalModel.Proxy.Vector3(replace.Body.CameraLookAtPoint.X, replace.Body.CameraLookAtPoint.Y, replace.Body.CameraLookAtPoint.Z);
                    eyePosition = new Microsoft.Robotics.PhysicalModel.Proxy.Vector3(replace.Body.CameraPosition.X, replace.Body.CameraPosition.Y, replace.Body.CameraPosition.Z);

                    camView.LookAtPoint = lookAtPoint;
                    camView.EyePosition = eyePosition;

                    // Update the camera view
                    _engine.UpdateCameraView(camView);
                }
            }


            //***save the configuration file, if a change has been made.
            if (save)
            {
                LogInfo("Storing updated state of Simulated Environment.");

                // Waits for the save before replying, so the caller gets its response only after
                // the write has finished or failed.
                PortSet<DefaultReplaceResponseType, Fault> response = base.SaveState(_state);
                yield return response;
                DefaultReplaceResponseType responseType = response;
                // A failed save is only logged. The reply below is still a success, and the new
                // values stay in memory and in the scene.
                if (responseType == null)
                {
                    // Exception on save
                    LogError("Exception: " + (Fault)response);
                    Trace.WriteLine("Unable to store updated state of Simulated Environment");
                }
            }

            //Respond
            replace.ResponsePort.Post(DefaultReplaceResponseType.Instance);
            yield break;
        }

        /// <summary>
        /// UpdateGround - Updates the ground.
        /// </summary>
        /// <param name="entityName">Name of the entity to modify</param>
        /// <param name="texture">New texture</param>
        [Description("UpdateGround - Updates the ground.")]
        IEnumerator<ITask> UpdateGround(string entityName, string texture)
        {
            // Simulation Engine
            SimulationEnginePort global = SimulationEngine.GlobalInstancePort;

            DeleteSimulationEntity deleteEntity = null;
            Handler<DefaultDeleteResponseType> handleSuccessfulDelete = null;
            Handler<Fault> HandleFailureDelete = null;

            // delete entity
            VisualEntity removeEntity = this._state.Entities.Find(delegate(VisualEntity check) { return (check.State.Name == entityName); });
            if (removeEntity == null)
            {
                // Texture
                HeightFieldEntity soilEntity = new HeightFieldEntity(entityName, texture, new MaterialProperties("ground", 0.2f, 0.5f, 0.5f));

                this._state.Entities.Add(soilEntity);
                global.Insert(soilEntity);
            }
            else
            {
                // Delete entity and add new with texture
                deleteEntity = new DeleteSimulationEntity(removeEntity);
                global.Post(deleteEntity);

                // Runs only after the engine confirms the delete. Removing and re-adding here
                // keeps _state.Entities in step with the scene and avoids two entities with the
                // same name.
                handleSuccessfulDelete = delegate(DefaultDeleteResponseType d)
                {
                    // delete successful
                    this._state.Entities.Remove(removeEntity);

                    // Texture
                    HeightFieldEntity soilEntity = new HeightFieldEntity(entityName, texture, new MaterialProperties("ground", 0.2f, 0.5f, 0.5f));
                    this._state.Entities.Add(soilEntity);
                    global.Insert(soilEntity);
                };

                HandleFailureDelete = delegate(Fault e)
                {
                    LogError(null, "Unable to delete ground entity: ", e);
                };

                // Waits for the engine to answer the delete. The new ground is added only on
                // success, so a failed delete leaves the old entity in both the engine and
                // _state.Entities, with only a logged error.
                yield return Arbiter.Choice(deleteEntity.ResponsePort, handleSuccessfulDelete, HandleFailureDelete);
            }
        }

        /// <summary>
        /// UpdateSky - Updates the sky with textures.
        /// </summary>
        /// <param name="entityName">Name of the sky to be changed.</param>
        /// <param name="lightingTexture">The new lighting texture.</param>
        /// <param name="visualTexture">The new visual texture.</param>
        [Description("UpdateSky - Updates the sky with textures.")]
        IEnumerator<ITask> UpdateSky(string entityName, string lightingTexture, string visualTexture)
        {
            // Simulation Engine
            SimulationEnginePort global = SimulationEngine.GlobalInstancePort;

            DeleteSimulationEntity deleteEntity = null;
            Handler<DefaultDeleteResponseType> handleSuccessfulDelete = null;
            Handler<Fault> HandleFailureDelete = null;

            // delete entity
            VisualEntity removeEntity = this._state.Entities.Find(delegate(VisualEntity check) { return (check.State.Name == entityName); });
            if (removeEntity == null)
            {
                // Texture
                SkyEntity skyEntity = new SkyEntity(visualTexture, lightingTexture);
                skyEntity.State.Name = entityName;

                this._state.Entities.Add(skyEntity);
                global.Insert(skyEntity);
            }
            else
            {
                // Delete entity and add new with texture
                deleteEntity = new DeleteSimulationEntity(removeEntity);
                global.Post(deleteEntity);

                handleSuccessfulDelete = delegate(DefaultDeleteResponseType d)
                {
                    // delete successful
                    this._state.Entities.Remove(removeEntity);

                    // Texture
                    SkyEntity skyEntity = new SkyEntity(visualTexture, lightingTexture);
                    skyEntity.State.Name = entityName;
                    this._state.Entities.Add(skyEntity);
                    global.Insert(skyEntity);
                };

                HandleFailureDelete = delegate(Fault e)
                {
                    LogError(null, "Unable to delete sky entity: ", e);
                };

                // A failed delete keeps the old sky in the scene, while the state already holds
                // the new texture names.
                yield return Arbiter.Choice(deleteEntity.ResponsePort, handleSuccessfulDelete, HandleFailureDelete);
            }
        }

        /// <summary>
        /// UpdateSun - Updates the sun with respect to position and lookAtPoint.
        /// </summary>
        /// <param name="entityName">Name of sun entity</param>
        /// <param name="direction">Direction of sun</param>
        /// <param name="position">Position of sun</param>
        [Description("UpdateSun - Updates the sun with respect to position and lookAtPoint.")]
        IEnumerator<ITask> UpdateSun(string entityName, Microsoft.Robotics.PhysicalModel.Vector3 direction, Microsoft.Xna.Framework.Vector3 position)
        {
            // Simulation Engine
            SimulationEnginePort global = SimulationEngine.GlobalInstancePort;

            DeleteSimulationEntity deleteEntity = null;
            Handler<DefaultDeleteResponseType> handleSuccessfulDelete = null;
            Handler<Fault> HandleFailureDelete = null;

            // delete entity
            VisualEntity removeEntity = this._state.Entities.Find(delegate(VisualEntity check) { return (check.State.Name == entityName); });
            if (removeEntity == null)
            {
                // Creates a white directional light that casts shadows. The same settings are
                // repeated in the replacement below so that the sun looks the same after an
                // update.
                LightSourceEntity newSun = new LightSourceEntity();
                // Name
                newSun.State.Name = entityName;
                // Type
                newSun.Type = LightSourceEntityType.Directional;
                // Color blank / white
                newSun.Color = new Microsoft.Robotics.PhysicalModel.Vector4(1, 1, 1, 1);
                // Shadows
                newSun.CastsShadows = true;

                // Direction
                newSun.Direction = direction;
                // Position
                newSun.Position = position;

                // Add sun and insert
                this._state.Entities.Add(newSun);
                global.Insert(newSun);
            }
            else
            {
                // Delete entity and add new with texture
                deleteEntity = new DeleteSimulationEntity(removeEntity);
                global.Post(deleteEntity);

                // Rebuilds the sun from the captured direction and position only after the engine
                // confirms the old one is gone.
                handleSuccessfulDelete = delegate(DefaultDeleteResponseType d)
                {
                    // delete successful
                    this._state.Entities.Remove(removeEntity);

                    LightSourceEntity newSun = new LightSourceEntity();
                    // Name
                    newSun.State.Name = entityName;
                    // Type
                    newSun.Type = LightSourceEntityType.Directional;
                    // Color blank / white
                    newSun.Color = new Microsoft.Robotics.PhysicalModel.Vector4(1, 1, 1, 1);
                    // Shadows
                    newSun.CastsShadows = true;

                    // Direction
                    newSun.Direction = direction;
                    // Position
                    newSun.Position = position;

                    // Add sun and insert
                    this._state.Entities.Add(newSun);
                    global.Insert(newSun);
                };

                HandleFailureDelete = delegate(Fault e)
                {
                    LogError(null, "Unable to delete sun entity: ", e);
                };

                // If the delete fails, the old sun stays in place with its previous direction,
                // although the state already holds the new values.
                yield return Arbiter.Choice(deleteEntity.ResponsePort, handleSuccessfulDelete, HandleFailureDelete);
            }
        }
    }
}
