/*
 * A DSS service that streams a robot's joint values. Connect chooses an available virtual
 * controller found by the network scanner, matching by name when a system name is given, and
 * initializes _JointStream for an upper-cased mechanical unit. Each JointValuesChanged callback
 * becomes a JointValuesEvent notification sent through the subscription-manager partner to every
 * subscriber. Get and Replace read and swap _state. Start creates _JointStream, and Connect, Stop
 * and Drop rely on it existing afterwards; Stop and Drop disconnect the stream.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections;
using System.Collections.Generic;

using DRAVEVIO.Robotics.QuariLiaLib;
using DRAVEVIO.Robotics.Controllers;
using DRAVEVIO.Robotics.Controllers.Discovery;

using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using Microsoft.Dss.Services.SubscriptionManager;

using W3C.Soap;

namespace Robotics.QuariLia
{
    /// <summary>
    /// Contract
    /// </summary>
    public sealed class Contract
    {
        /// <summary>
        /// identifier string
        /// </summary>
        public const string Identifier = "http://schemas.dravevio.com/robotics/acpm/quarilia.html";
    }


    /// <summary>
    /// QuariLiaState class, holding state information for the service
    /// </summary>
    [DataContract]
    public class QuariLiaState
    {

        /// <summary>
        /// Connect stores this in upper case, and it defaults to "ROB_1" when empty.
        /// </summary>
        private string _mechanicalUnit;
        /// <summary>
        /// When empty, FindSystemID takes the first available controller. Otherwise it takes the
        /// first available controller whose Name equals this value.
        /// </summary>
        private string _systemName;

        [DataMember, Description("Name of the mechanical unit.")]
        public string MechanicalUnit
        {
            get { return _mechanicalUnit; }
            set { _mechanicalUnit = value; }
        }

        [DataMember, Description("Name of the system.")]
        public string SystemName
        {
            get { return _systemName; }
            set { _systemName = value; }
        }

    }

    /// <summary>
    /// Port set for QuariLiaService operation
    /// </summary>
    [ServicePort]
    public class QuariLiaOperations : PortSet<DsspDefaultLookup, DsspDefaultDrop, Get, Replace, Subscribe, Connect, JointValuesEvent>
    {
        /// <summary>
        /// Posts a Subscribe operation that carries the caller's notification port and returns the
        /// port where the reply or fault arrives.
        /// </summary>
        public virtual PortSet<SubscribeResponseType, Fault> Subscribe(IPort notificationPort)
        {
            Subscribe op = new Subscribe();
            op.Body = new SubscribeRequestType();
            op.NotificationPort = notificationPort;
            this.Post(op);
            return op.ResponsePort;
        }
    }

    /// <summary>
    /// Get operation for QuariLiaService
    /// </summary>
    public class Get : Get<GetRequestType, PortSet<QuariLiaState, Fault>>
    {
    }

    /// <summary>
    /// Replace operation for QuariLiaService
    /// </summary>
    public class Replace : Replace<QuariLiaState, PortSet<DefaultReplaceResponseType, Fault>>
    {
    }

    /// <summary>
    /// Subscribe operation for QuariLiaService
    /// </summary>
    public class Subscribe : Subscribe<SubscribeRequestType, PortSet<SubscribeResponseType, Fault>>
    {
    }

    /// <summary>
    /// JointValuesEvent operation for QuariLiaService
    /// </summary>
    public class JointValuesEvent : Update<JointValuesEventRequest, PortSet<DefaultUpdateResponseType, Fault>>
    {
    }

    /// <summary>
    /// Connect operation for QuariLiaService
    /// </summary>
    [Description("Binding to a controller system.")]
    public class Connect : Update<ConnectRequest, PortSet<DefaultUpdateResponseType, Fault>>
    {
    }

    /// <summary>
    /// QuariLiaService class
    /// </summary>
    [DisplayName("DRAVEVIO Joint Stream")]
    [Description("DRAVEVIO Joint Stream Service.")]
    [Contract(Contract.Identifier)]
    public class QuariLiaService : DsspServiceBase
    {
        /// <summary>
        /// Port for main QuariLiaService operations
        /// </summary>
        [ServicePort("/quarilia", AllowMultipleInstances = true)]
        QuariLiaOperations _mainPort = new QuariLiaOperations();

        private QuariLiaState _state = new QuariLiaState();

        /// <summary>
        /// Created in Start, before any handler can use it.
        /// </summary>
        JointStream _JointStream;

        /// <summary>
        /// Subscriptions are handed to this partner, and joint notifications are sent through it.
        /// </summary>
        [Partner("SubMgr",
            Contract = "http://schemas.microsoft.com/xw/2005/01/subscriptionmanager.html",
            CreationPolicy = PartnerCreationPolicy.CreateAlways)]
        SubscriptionManagerPort _submgrPort = new SubscriptionManagerPort();


        public QuariLiaService(DsspServiceCreationPort creationPort) : base(creationPort)
        {
        }

        protected override void Start()
        {
            _JointStream = new JointStream();
            // One handler for all subscribers: the subscription manager sends each change to each.
            _JointStream.JointValuesChanged += new JointValuesChangedEventHandler(JointValuesChangedHandler);
            // Drop is registered as a one-time teardown receiver (false means it does not
            // persist), so it is handled once.
            base.Activate(Arbiter.Interleave(
                new TeardownReceiverGroup
                (
                    Arbiter.Receive<DsspDefaultDrop>(
                        false, _mainPort, DropHandler)),
                    new ExclusiveReceiverGroup(),
                    new ConcurrentReceiverGroup()
                )
            );
            base.Start();
        }

        protected override void Stop()
        {
            Trace.WriteLine("Stop");

            // The null check covers a Stop that happens before Start has created the stream.
            if (_JointStream != null) 
            { 
                _JointStream.Disconnect();
            }
            base.Stop();
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> ConnectHandler(Connect bind)
        {
            string name = bind.Body.SystemName;
            string mech = bind.Body.MechanicalUnit;

            if (string.IsNullOrEmpty(name))
            {
                name = "";
            }
            // An empty unit falls back to "ROB_1".
            if (string.IsNullOrEmpty(mech))
            {
                Trace.WriteLine("Connect: You need to provide a mechanical unit. " +
                    "Default mechanical unit, ROB_1, is now used.");
                mech = "ROB_1";
            }
            
            // For example, "rob_2" becomes "ROB_2". The name is then saved in _state and passed to
            // Init.
            mech = mech.ToUpper();
            _state.SystemName = name;
            _state.MechanicalUnit = mech;

            // Throws InvalidOperationException when no matching virtual controller is found, so
            // Connect then replies a Fault.
            _JointStream.Init(FindSystemID(), mech);
          
            bind.ResponsePort.Post(DefaultUpdateResponseType.Instance);

            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            get.ResponsePort.Post(_state);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> ReplaceHandler(Replace replace)
        {
            // The whole state object is swapped. The existing stream connection is left as it is.
            _state = replace.Body;
            replace.ResponsePort.Post(DefaultReplaceResponseType.Instance);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> SubscribeHandler(Subscribe subscribe)
        {
            SubscribeRequestType request = subscribe.Body;
            LogInfo("Subscribe request from: " + request.Subscriber);
            // Waits for the subscription manager's result. Success needs no further action here,
            // and a failure is logged.
            yield return 
            (
                Arbiter.Choice
                (
                    SubscribeHelper(_submgrPort, request, subscribe.ResponsePort),
                    delegate(SuccessResult success) 
                    { 
                    },
                    delegate(Exception e) 
                    { 
                        LogError(null, "Subscribe failed", e); 
                    }
                )
            );
        }

        private void JointValuesChangedHandler(object sender, JointData[] data)
        {
            // Arrays with fewer than six readings are ignored, so a notification always carries at
            // least six values.
            if (data.Length < 6) {
                return;
            }

            JointValuesEvent joValueEvent = new JointValuesEvent();
            joValueEvent.Body = new JointValuesEventRequest();
            float[] values = joValueEvent.Body.Joints.Values;

            for (int i = 0; i < data.Length; i++)
            {
                // Each double reading is narrowed to float for the notification.
                values[i] = (float)data[i].Value;
            }

            SendNotification<JointValuesEvent>(_submgrPort, joValueEvent);
        }

        private string FindSystemID()
        {
            NetworkScanner scanner = new NetworkScanner();
            NetworkScannerSearchCriterias type = NetworkScannerSearchCriterias.Virtual;            
            IEnumerable controllers = scanner.GetControllers(type);

            // With no system name, the first available controller is used, whatever its name.
            ControllerInfo ctrl = String.IsNullOrEmpty(_state.SystemName) 
                ? Find(controllers, Available) : Find(controllers, BoundSystem);

            if (ctrl != null)
                LogInfo("CyreRo is successfully connected to, system name: " + ctrl.SystemName + ", system id: " + ctrl.SystemId.ToString("B"));
            else
                LogInfo("CyreRo cannot get a connection to: " + _state.SystemName);

            Debug.Assert(ctrl != null, "Controller Not Found", "Is any virtual controller started?");
            if (ctrl == null) throw new InvalidOperationException("Controller Not Found");
            // The "B" format gives the braced form {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}, which
            // Connect passes to Init as the controller id.
            return ctrl.SystemId.ToString("B");
        }

        bool Available(ControllerInfo ctrl)
        {
            return ctrl.Availability == Availability.Available;
        }

        bool BoundSystem(ControllerInfo ctrl)
        {
            return Available(ctrl) && ctrl.Name == _state.SystemName;
        }

        /// <summary>
        /// Returns the first controller in scan order that satisfies pred, or null when none does
        /// or the list is empty.
        /// </summary>
        static ControllerInfo Find(System.Collections.IEnumerable controllers, Predicate<ControllerInfo> pred)
        {
            foreach (ControllerInfo ctrl in controllers)
            {
                if (pred(ctrl)) return ctrl;
            }
            return null;
        }

        /// <summary>
        /// Called after service is deleted via Drop Operation, do any cleanup here
        /// </summary>
        public void DropHandler(DsspDefaultDrop drop)
        {
            // Hands the drop to DoDrop as an iterator task.
            SpawnIterator<DsspDefaultDrop>(drop, DoDrop);
        }

        [ServiceHandler(ServiceHandlerBehavior.Teardown)]
        public IEnumerator<ITask> DoDrop(DsspDefaultDrop drop)
        {
            Trace.WriteLine("Dropping joint stream.");
            // The stream is disconnected before DefaultDropHandler completes the drop.
            if (_JointStream != null) _JointStream.Disconnect();
            DefaultDropHandler(drop);
            yield break;
        }
    }
}
