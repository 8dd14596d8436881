using System;
using System.Collections.Generic;

using System.ComponentModel;                                           // DisplayName, Description
using System.Globalization;
using System.Threading;

using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;                                   // For DataContract, Partner, ServicePort
using Microsoft.Dss.ServiceModel.Dssp;                                 // For ServiceInfoType
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using submgr = Microsoft.Dss.Services.SubscriptionManager;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using simenv = Microsoft.Robotics.Services.Simulation.SimulatedEnvironment;

using W3C.Soap;

/// <summary>
/// Simulated Fence service
/// </summary>
namespace Microsoft.Robotics.Services.Simulation.SimulatedFence
{
    /// <summary>
    /// Contract class
    /// </summary>
    public sealed class Contract
    {
        /// <summary>
        /// DSSP Contract Identifier for simulated fences
        /// </summary>
        public const string Identifier = "http://schemas.dravevio.com/robotics/acpm/simulatedfence.html";
    }

    /// <summary>
    /// State of the simulated fence.
    /// </summary>
    [Description("State of the simulated fence.")]
    [DataContract]
    public class SimulatedFenceState
    {
        /// <summary>
        /// This default of true applies when a state object is built through its constructor.
        /// SetupState sets it to false for the default state.
        /// </summary>
        private bool _insertEntity = true;
        private Coordinate _position = new Coordinate();
        private bool _kinematic = false;
        private float _rotationY;
        /// <summary>
        /// Every channel of the default color is 0, including alpha.
        /// </summary>
        private Color _diffuseColor = new Color();
        private float _width = 0;
        private float _height = 0;
        private float _length = 0;
        /// <summary>
        /// An empty string means no texture file is given.
        /// </summary>
        private string _texture = "";

        /// <summary>
        /// When true the entity is inserted in simulation at start of service.
        /// </summary>
        [DataMember]
        [Description("When true the entity is inserted in simulation at start of service.")]
        public bool InsertEntity
        {
            get { return _insertEntity; }
            set { _insertEntity = value; }
        }

        /// <summary>
        /// Diffuse color of fence.
        /// </summary>
        [DataMember]
        [Description("Diffuse color of fence.")]
        public Color DiffuseColor
        {
            get { return _diffuseColor; }
            set { _diffuseColor = value; }
        }

        /// <summary>
        /// Height of fence.
        /// </summary>
        [DataMember]
        [Description("Height of fence.")]
        public float Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// True indicates a kinematic entity.
        /// </summary>
        [DataMember]
        [Description("True indicates a kinematic entity.")]
        public bool Kinematic
        {
            get { return _kinematic; }
            set { _kinematic = value; }
        }

        /// <summary>
        /// Length of fence.
        /// </summary>
        [DataMember]
        [Description("Length of fence.")]
        public float Length
        {
            get { return _length; }
            set { _length = value; }
        }

        /// <summary>
        /// Position of fence.
        /// </summary>
        [DataMember]
        [Description("Position of fence.")]
        public Coordinate Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Rotation angle round y-axis (in radians).
        /// </summary>
        [DataMember]
        [Description("Rotation angle round y-axis (in radians).")]
        public float RotationY
        {
            get { return _rotationY; }
            set { _rotationY = value; }
        }

        /// <summary>
        /// Texture file for fence.
        /// </summary>
        [DataMember]
        [Description("Texture file for fence.")]
        public string Texture
        {
            get { return _texture; }
            set { _texture = value; }
        }

        /// <summary>
        /// Width of fence.
        /// </summary>
        [DataMember]
        [Description("Width of fence.")]
        public float Width
        {
            get { return _width; }
            set { _width = value; }
        }
    }

    /// <summary>
    /// SimulatedFenceService
    /// </summary>
    [DisplayName("Simulated Fence")]
    [Description("Simulated Fence Service - Makes it easy to create walls within the simulation engine from VPL.")]
    [Contract(Microsoft.Robotics.Services.Simulation.SimulatedFence.Contract.Identifier)]
    public class SimulatedFenceService : DsspServiceBase
    {
        /// <summary>
        /// A running entity reference.
        /// </summary>
        private VisualEntity _entity;
        /// <summary>
        /// This is shared by all instances and starts at 1, so the first inserted fence is named
        /// Fence1.
        /// </summary>
        private static int                  entityCounter = 1;

        /// <summary>
        /// Notification target for insertion message
        /// </summary>
        private SimulationEnginePort _notificationTarget;

        /// <summary>
        /// State of fence.
        /// </summary>
        [InitialStatePartner(Optional = true, ServiceUri = "ACM/Config/SimulatedFence.xml")]
        private SimulatedFenceState _state = null;

        /// <summary>
        /// Target of simulation Environment service we will want to communicate with
        /// </summary>
        [Partner("SimEnv",
            Contract = Microsoft.Robotics.Services.Simulation.SimulatedEnvironment.Contract.Identifier,
            CreationPolicy = PartnerCreationPolicy.CreateAlways)]
        private simenv.SimulatedEnvironmentOperations _simEnv = new simenv.SimulatedEnvironmentOperations();

        /// <summary>
        /// Used to listen for contacts.
        /// </summary>
        private Port<EntityContactNotification> _contactPort = new Port<EntityContactNotification>();

        /// <summary>
        /// Subscription manager partner
        /// </summary>
        [Partner("SubscriptionManager", Contract = submgr.Contract.Identifier, CreationPolicy = PartnerCreationPolicy.CreateAlways)]
        submgr.SubscriptionManagerPort _subscriptions = new submgr.SubscriptionManagerPort();

        /// <summary>
        /// Service port
        /// </summary>
        [ServicePort("/simulatedfence", AllowMultipleInstances = true)]
        private SimulatedFenceOperations _mainPort = new SimulatedFenceOperations();


        /// <summary>
        /// Service constructor
        /// </summary>
        public SimulatedFenceService(DsspServiceCreationPort creationPort) 
                : base(creationPort)
        {
        }

        /// <summary>
        /// Service start
        /// </summary>
        protected override void Start()
        {
            // SetupState must run first, because every later step in Start reads _state, and
            // _state is null when no initial state file was supplied.
            SetupState();

            // Listen on the contact port.
            Activate(Arbiter.Receive(true, _contactPort, ContactHandler));

            if (_state.InsertEntity == true)
            {
                // Insert a fence into the simulation node.
                _entity = new FenceEntity(new Vector3(_state.Position.X, _state.Position.Y, _state.Position.Z), _state.RotationY, _state.Width, _state.Height, _state.Length,  _state.Kinematic, _contactPort);
                // The state color fields map in order into the vector as X=Red, Y=Green, Z=Blue
                // and W=Alpha.
                Vector4 color = new Vector4(_state.DiffuseColor.Red, _state.DiffuseColor.Green, _state.DiffuseColor.Blue, _state.DiffuseColor.Alpha);
                // The counter is static, so every fence service in the process shares it, and the
                // names run Fence1, Fence2 and so on; it is taken and counted on in one step, so
                // fences started at once get names of their own. The invariant culture keeps the
                // digits the same whatever the locale.
                _entity.State.Name = "Fence" + (Interlocked.Increment(ref entityCounter) - 1).ToString(CultureInfo.InvariantCulture);
                ((FenceEntity)_entity).Texture = _state.Texture;
                ((FenceEntity)_entity).Color = color;

                // Once it is inserted, the engine owns the entity. This service keeps its
                // reference so that ChangeColor can be applied on contact.
                SimulationEngine.GlobalInstancePort.Insert(_entity);

                // In this branch the service opens its handlers only after the fence has been
                // handed to the engine. In the other branch that happens in
                // InsertEntityNotificationHandlerFirstTime.
                base.Start();
            }
            else
            {
                // Otherwise, get notifications from simulation engine when visual entities are inserted
                _notificationTarget = new SimulationEnginePort();
                // Passing the partner list limits the notifications to entities named as partners
                // of this service, so the fence it adopts comes from that list.
                SimulationEngine.GlobalInstancePort.Subscribe(ServiceInfo.PartnerList, _notificationTarget);

                // Until the first insert notification arrives, the main port only accepts a drop.
                // The teardown group makes both receivers one-shot: the first insert or a drop
                // ends this interleave, and base.Start has not yet been called.
                Activate(Arbiter.Interleave(
                    new TeardownReceiverGroup
                    (
                        Arbiter.Receive<InsertSimulationEntity>(false, _notificationTarget, InsertEntityNotificationHandlerFirstTime),
                        Arbiter.Receive<DsspDefaultDrop>(false, _mainPort, DefaultDropHandler)
                        ),
                    new ExclusiveReceiverGroup(),
                    new ConcurrentReceiverGroup()
                    ));
            }
        }

        /// <summary>
        /// Handler for the first visual entity insert notification
        /// Insert our entity, start the service and unsubscribe for further notifications
        /// Start main service loop and process insert and delete notifications
        /// </summary>
        /// <param name="ins"></param>
        private void InsertEntityNotificationHandlerFirstTime(InsertSimulationEntity ins)
        {
            // Do have the entity insert processing by our service
            InsertEntityNotificationHandler(ins);

            // Start the service code
            base.Start();

            // Merge our interleave with base channel to add insert/delete notification
            MainPortInterleave.CombineWith(new Interleave(
                                                           new TeardownReceiverGroup(),
                                                           new ExclusiveReceiverGroup
                                                           (
                                                              Arbiter.Receive<InsertSimulationEntity>(true, _notificationTarget, InsertEntityNotificationHandler),
                                                              Arbiter.Receive<DeleteSimulationEntity>(true, _notificationTarget, DeleteEntityNotificationHandler)
                                                              ),
                                                           new ConcurrentReceiverGroup()
                                                           ));
        }

        /// <summary>
        /// Handler for the visual entity insert notification
        /// Keeps a reference to the inserted fence entity
        /// </summary>
        /// <param name="ins"></param>
        private void InsertEntityNotificationHandler(InsertSimulationEntity ins)
        {
            // Any inserted entity reported here is cast to FenceEntity. An entity of another type
            // fails the cast.
            _entity = (FenceEntity)ins.Body;
            // Tagging the entity with this contract links the simulation entity to the fence
            // service.
            _entity.ServiceContract = Microsoft.Robotics.Services.Simulation.SimulatedFence.Contract.Identifier;
        }

        /// <summary>
        /// Handler for the visual entity delete notification
        /// Releases the entity reference
        /// </summary>
        /// <param name="del"></param>
        private void DeleteEntityNotificationHandler(DeleteSimulationEntity del)
        {
            // After a delete the service holds no entity until another insert notification
            // arrives.
            _entity = null;
        }

        /// <summary>
        /// Simulated state handler
        /// </summary>
        /// <param name="get"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            // This handler posts the state object held by the service.
            get.ResponsePort.Post(_state);
            yield break;
        }

        /// <summary>
        /// Simulated state subscribe and subscribe handler
        /// </summary>
        /// <param name="subscribe"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> SubscribeHandler(Subscribe subscribe)
        {
            // Subscriptions are managed by the subscription manager partner, which later receives
            // the contact notifications.
            SubscribeHelper(_subscriptions, subscribe.Body, subscribe.ResponsePort);
            yield break;
        }

        /// <summary>
        /// Handles contact.
        /// </summary>
        /// <param name="contact"></param>
        void ContactHandler(EntityContactNotification contact)
        {
            // Only the sustained stage of a contact notifies subscribers and changes color. Other
            // stages are ignored.
            if (contact.Stage == ContactNotificationStage.Sustained)
            {
                // Every notification reuses the single shared message instance. Its body is an
                // empty Contact, so subscribers learn only that a contact happened.
                SendNotification(_subscriptions, ContactNotification.Instance);

                ((FenceEntity)_entity).ChangeColor();
            }
        }

        /// <summary>
        /// Setup the state for this service
        /// </summary>
        private void SetupState()
        {
            // The state is null here when the optional initial state partner found no config file.
            if (_state == null)
            {
                // create initial state
                _state = new SimulatedFenceState();
                // A default state adopts an entity inserted elsewhere instead of creating its own.
                // This overrides the field's initial value of true.
                _state.InsertEntity = false;
                _state.Kinematic = false;
                _state.Position = new Coordinate(0f, 0f, 0f);
                _state.RotationY = 0.0f;
                // Width, height and length all default to zero, so a fence created from the
                // default state has no size until the state file sets one.
                _state.Width = 0.0f;
                _state.Height = 0.0f;
                _state.Length = 0.0f;

                // This is logged only when the defaults are used, not when the state comes from
                // the config file.
                LogInfo("New State Created");

                // save initial state - fire and forget
                SaveState(_state);
            }
        }
    }

    /// <summary>
    /// SimulatedFenceOperations Port
    /// </summary>
    [ServicePort]
    public class SimulatedFenceOperations : PortSet<DsspDefaultLookup, DsspDefaultDrop, Get, Subscribe, ContactNotification >
    {
    }

    /// <summary>
    /// SimulatedFenceState Subscribe
    /// </summary>
    public class Subscribe : Subscribe<SubscribeRequestType, PortSet<SubscribeResponseType, Fault>>
    {
    }

    /// <summary>
    /// Contact Notification
    /// </summary>
    [Description("Notifies when a contact has occurred.")]
    public class ContactNotification : Update<Contact, PortSet<DefaultUpdateResponseType, Fault>>
    {
        /// <summary>
        /// One lazily created instance is shared by all senders of the contact notification.
        /// </summary>
        static volatile ContactNotification _instance;

        /// <summary>
        /// Gets the instance.
        /// </summary>
        public static ContactNotification Instance
        {
            get
            {
                // The first access creates the instance and later accesses return the same object.
                if (_instance == null)
                    _instance = new ContactNotification { Body = new Contact() };
                return _instance;
            }
        }
    }

    /// <summary>
    /// Contact Notification Data
    /// </summary>
    [DataContract]
    [Description("Contact notification data.")]
    public class Contact
    {
    }

    /// <summary>
    /// SimulatedFenceState Get
    /// </summary>
    public class Get : Get<GetRequestType, PortSet<SimulatedFenceState, Fault>>
    {
    }

    /// <summary>
    /// Represents a cartesian coordinate (x, y, z).
    /// </summary>
   [DataContract]
    public class Coordinate
    {
        /// <summary>
        /// Every caller of Zero receives this same instance.
        /// </summary>
        private static Coordinate _zero = new Coordinate(0, 0, 0);
        private float _x = 0;
        private float _y = 0;
        private float _z = 0;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Coordinate() : this(0, 0, 0)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public Coordinate(float x, float y, float z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        /// <summary>
        /// X coordinate.
        /// </summary>
        [DataMember]
        public float X
        {
            get { return _x; }
            set { _x = value; }
        }

        /// <summary>
        /// Y coordinate.
        /// </summary>
        [DataMember]
        public float Y
        {
            get { return _y; }
            set { _y = value; }
        }

        /// <summary>
        /// Z coordinate.
        /// </summary>
        [DataMember]
        public float Z
        {
            get { return _z; }
            set { _z = value; }
        }

        /// <summary>
        /// Zero.  Set all values to zero.
        /// </summary>
        public static Coordinate Zero
        {
            get { return _zero; }
        }

        /// <summary>
        /// Compares this coordinate with another coordinate.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(Coordinate other)
        {
            // Components are compared with exact float equality, so 0.1f+0.2f and 0.3f can differ.
            return (X == other.X && Y == other.Y && Z == other.Z);
        }

        /// <summary>
        /// Compares this coordinate with another coordinate.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool result = false;
            // A null argument or a non-Coordinate object gives false.
            if(obj != null && obj is Coordinate)
            {
                result = Equals((Coordinate)obj);
            }
            return result;
        }

        /// <summary>
        /// Converts the coordinate to a string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Output follows the current culture. A value of 1.5 shows as "1,5" under a culture
            // that uses a comma as the decimal separator.
            CultureInfo culture = CultureInfo.CurrentCulture;
            return string.Format(
                CultureInfo.CurrentCulture, 
                "{{X:{0} Y:{1} Z:{2}}}", 
                X.ToString(culture), 
                Y.ToString(culture), 
                Z.ToString(culture));
        }
    }

    /// <summary>
    /// RGBA color object.
    /// </summary>
    [DataContract]
    public class Color
    {
        private float _red = 0;
        private float _green = 0;
        private float _blue = 0;
        private float _alpha = 0;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Color() : this(0, 0, 0, 0)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="red"></param>
        /// <param name="green"></param>
        /// <param name="blue"></param>
        /// <param name="alpha"></param>
        public Color(float red, float green, float blue, float alpha)
        {
            _red = red;
            _green = green;
            _blue = blue;
            _alpha = alpha;
        }

        /// <summary>
        /// Red 0-100.
        /// </summary>
        [DataMember]
        public float Red
        {
            get { return _red; }
            set { _red = value; }
        }

        /// <summary>
        /// Green 0-100.
        /// </summary>
        [DataMember]
        public float Green
        {
            get { return _green; }
            set { _green = value; }
        }

        /// <summary>
        /// Blue 0-100.
        /// </summary>
        [DataMember]
        public float Blue
        {
            get { return _blue; }
            set { _blue = value; }
        }

        /// <summary>
        /// Alpha 0-100.
        /// </summary>
        [DataMember]
        public float Alpha
        {
            get { return _alpha; }
            set { _alpha = value; }
        }

        /// <summary>
        /// Compares the value of one color with another.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(Color other)
        {
            bool result = false;
            // All four channels must match exactly as floats for the colors to be equal.
            if(Red == other.Red && Green == other.Green && Blue == other.Blue && Alpha == other.Alpha)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Compares the value of one color with another.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool result = false;
            // A null argument or a non-Color object gives false.
            if(obj != null && obj is Color)
            {
                result = Equals((Color)obj);
            }
            return result;
        }

        /// <summary>
        /// Converts a color to a string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Like Coordinate.ToString, this output depends on the current culture's number
            // format.
            CultureInfo culture = CultureInfo.CurrentCulture;
            return string.Format(CultureInfo.CurrentCulture, 
                "{{Red:{0} Green:{1} Blue:{2} Alpha:{3}}}", 
                Red.ToString(culture), 
                Green.ToString(culture), 
                Blue.ToString(culture), 
                Alpha.ToString(culture));
        }
    }
}
