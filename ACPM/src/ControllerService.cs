/*
 * Exposes a robot controller as a DSS service. On start it scans the network, picks a target
 * controller and builds its state, then answers requests about state, digital signals, motion and
 * RAPID data. Discovery runs lazily inside UpdateState, which many handlers call first, so a
 * controller that appears later is picked up by the next call to UpdateState. The IO, motion and
 * RAPID helpers receive this service and do the controller work. The Notify overloads publish
 * changes to two subscription managers: one that matches per-signal or per-variable keys, and one
 * that receives whole update operations.
 */
namespace DRAVEVIO.Robotics.ACPM
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Threading;

    using DRAVEVIO.Robotics.Controllers;
    using DRAVEVIO.Robotics.Controllers.Discovery;

    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Dss.Core.DsspHttp;
    using Microsoft.Dss.ServiceModel.Dssp;
    using Microsoft.Dss.ServiceModel.DsspServiceBase;
    using Microsoft.Dss.Services.SubscriptionManager;

    /// <summary>
    /// Every handler below is registered as Exclusive, so within this service's interleave no two
    /// of them run at once, and UpdateState, discovery and the helpers are not entered concurrently
    /// by handlers.
    /// </summary>
    [DisplayName("DRAVEVIO Controller")]
    [Description("DRAVEVIO Controller Connectivity Service - Enables communication with an DRAVEVIO robot controller system.")]
    [Contract(Contract.Identifier)]
    public class ControllerService : DsspServiceBase
    {
        /// <summary>
        /// Shared by the startup scan and both discovery paths.
        /// </summary>
        private NetworkScanner _scanner = new NetworkScanner();

        /// <summary>
        /// Null until a lookup succeeds. Once set, it is not looked up again, and it is what
        /// CreateController and GetSystemInfo use.
        /// </summary>
        private ControllerInfo _targetController;

        /// <summary>
        /// The IO, motion and RAPID helpers are created in Start with this service and are null
        /// before it.
        /// </summary>
        private IOOperations _io;

        private MotionOperations _motion;

        private RapidOperations _rapid;

        /// <summary>
        /// Filled from the optional initial-state configuration, so it can be null at start;
        /// UpdateState then creates an empty one. Its SystemName decides whether discovery matches
        /// by name or takes the first virtual controller.
        /// </summary>
        [InitialStatePartner(Optional = true, ServiceUri = "ACM/Config/TallaDorService.xml")]
        private ControllerState _state;

        [ServicePort("/tallador", AllowMultipleInstances = true)]
        private ControllerOperations _mainPort = new ControllerOperations();

        /// <summary>
        /// Keyed subscriptions: IO and RAPID subscribers register query lists here, and
        /// Notify(object, string) submits each changed value under a single key.
        /// </summary>
        [Partner("KeySubscriptionManager", Contract = "http://schemas.microsoft.com/xw/2005/01/subscriptionmanager.html", CreationPolicy = PartnerCreationPolicy.UseExistingOrCreate)]
        private SubscriptionManagerPort _keySubscriptions = new SubscriptionManagerPort();

        /// <summary>
        /// Generic subscriptions: subscribers added through SubscribeHandler receive whole update
        /// operations through Notify&lt;TBody, TResponse&gt;.
        /// </summary>
        [Partner("GenericSubscriptionManager", Contract = "http://schemas.microsoft.com/xw/2005/01/subscriptionmanager.html", CreationPolicy = PartnerCreationPolicy.UseExistingOrCreate)]
        private SubscriptionManagerPort _genericSubscriptions = new SubscriptionManagerPort();

        public ControllerService(DsspServiceCreationPort creationPort)
            : base(creationPort)
        {
        }

        protected override void Start()
        {
            // The helpers must exist before UpdateState runs, because GetCurrentState reads
            // through _rapid and _io. Without them, the exception would be caught and the default
            // state reported even with a controller present.
            this._rapid = new RapidOperations(this);
            this._motion = new MotionOperations(this);
            this._io = new IOOperations(this);


            // One virtual-controller scan runs before the first lookup; its result is discarded
            // here.
            this.StartScanner();
            this.UpdateState();

            // Ensure the Rapid subsystem is started, where a controller was found
            if (this._targetController != null)
                this._rapid.StartSubsystem();

            // base.Start comes last, so the service's ports and handlers become active only after
            // the first state update and the RAPID subsystem start.
            base.Start();
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> AddDigitalSignalSubscriptionHandler(AddDigitalSignalSubscription add)
        {
            // UpdateState runs first so discovery is attempted before the signal is subscribed.
            this.UpdateState();
            this._io.Subscribe(new string[] { add.Body.Name });
            add.ResponsePort.Post(DefaultUpdateResponseType.Instance);
            // After the reply, the operation itself goes to generic subscribers only; keyed
            // subscribers get nothing here.
            this.Notify(add);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> AddRapidSubscriptionHandler(AddRapidSubscription add)
        {
            this.UpdateState();
            this._rapid.Subscribe(new RapidDataNameRef[] { add.Body });
            add.ResponsePort.Post(DefaultUpdateResponseType.Instance);
            this.Notify(add);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            // The reply is the _state instance itself when a controller is known, otherwise a
            // fresh default state.
            get.ResponsePort.Post(this.UpdateState());
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> GetSystemInfoHandler(GetSystemInfo getSystemInfo)
        {
            ControllerState state = this.UpdateState();

            SystemInfo info = new SystemInfo();
            // With no controller found, the reply holds the default state's system name only.
            if (this._targetController != null)
            {
                info.Id = this._targetController.SystemId.ToString();
                info.Name = this._targetController.SystemName;
                // String.Format turns a null address into an empty string rather than throwing.
                info.IPAddress = String.Format("{0}", this._targetController.IPAddress);
            }
            else
                info.Name = state.SystemName;

            getSystemInfo.ResponsePort.Post(info);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> HttpGetHandler(HttpGet get)
        {
            // Same state as GetHandler, sent as an HTTP response.
            get.ResponsePort.Post(new HttpResponseType(this.UpdateState()));
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> GetActiveMechanicalUnitHandler(GetActiveMechanicalUnit op)
        {
            // No UpdateState here, so the motion helper works with whatever target is already
            // known.
            op.ResponsePort.Post(this._motion.GetActiveMechanicalUnit());
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> GetDigitalSignalHandler(GetDigitalSignal op)
        {
            string name = op.Body.Name;
            bool value = this._io.GetDigitalSignalValue(name);
            // The reply echoes the requested name together with the value read for it.
            op.ResponsePort.Post(new DigitalSignalValue(value, name));
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> GetRapidDataHandler(GetRapidData op)
        {
            // This operation has a timeout wrapped around it,
            // thus we need to pass along the response port.
            this._rapid.GetRapidData(op.Body, op.ResponsePort);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> ListRapidDataHandler(ListRapidData op)
        {
            // This operation has a timeout wrapped around it,
            // thus we need to pass along the response port.
            this._rapid.ListRapidData(op.Body.Name, op.ResponsePort);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> LoadRapidHandler(LoadRapid op)
        {
            string name = op.Body.Name;
            this._rapid.Load(name);
            op.ResponsePort.Post(DefaultUpdateResponseType.Instance);
            // Loading a program and resetting the program pointer notify generic subscribers,
            // while the data and signal setters below only reply.
            this.Notify(op);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> ResetProgramPointerHandler(ResetProgramPointer op)
        {
            this._rapid.ResetProgramPointer();
            op.ResponsePort.Post(new DefaultUpdateResponseType());
            this.Notify(op);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> SetDigitalSignalHandler(SetDigitalSignal set)
        {
            DigitalSignalValue value = set.Body;
            // Only the reply is posted from here; no notification is sent by this handler.
            this._io.SetDigitalSignalValue(value.Name, value.Value);
            set.ResponsePort.Post(new DefaultUpdateResponseType());
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> SetRapidDataHandler(SetRapidData set)
        {
            this._rapid.SetRapidData(set.Body);
            set.ResponsePort.Post(new DefaultUpdateResponseType());
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> StartStopRapidTaskHandler(StartStopRapidTask op)
        {
            this._rapid.StartStopRapidTask(op.Body.Start);
            op.ResponsePort.Post(new DefaultUpdateResponseType());
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> SubscribeHandler(Subscribe msg)
        {
            // SubscribeHelper from the DSS base class adds the subscriber to the generic manager
            // and replies on the request's port.
            this.SubscribeHelper(this._genericSubscriptions, msg.Body, msg.ResponsePort);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> SubscribeIOHandler(SubscribeDigitalSignal op)
        {
            this.UpdateState();
            DigitalSignalSubscriptionRequest request = op.Body;
            // The IO helper subscribes to the signals before the keyed subscription is inserted.
            this._io.Subscribe(request.Signals);
            QueryTypeBuilder builder = new QueryTypeBuilder(
                IOOperations.SubscriptionPrefix, request.Signals);
            InsertSubscription post = this.CreateSubscription(request, builder);
            // The original response port is handed to the subscription manager, so the manager,
            // not this handler, answers the request.
            post.ResponsePort = op.ResponsePort;
            this._keySubscriptions.Post(post);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> SubscribeRapidDataHandler(SubscribeRapidData op)
        {
            RapidDataSubscriptionRequest request = op.Body;
            // Unlike SubscribeIOHandler, no UpdateState runs first.
            this._rapid.Subscribe(request.Names);
            // Each name becomes Module + "/" + Name, so module MainModule with variable counter
            // gives MainModule/counter in the query list built under
            // RapidOperations.SubscriptionPrefix.
            QueryTypeBuilder builder = new QueryTypeBuilder(
                RapidOperations.SubscriptionPrefix,
                QueryTypeBuilder.Wrap(
                    request.Names,
                    delegate(RapidDataNameRef @ref) { return @ref.Module + "/" + @ref.Name; }));
            InsertSubscription post = this.CreateSubscription(request, builder);
            post.ResponsePort = op.ResponsePort;
            this._keySubscriptions.Post(post);
            yield break;
        }

        internal Controller CreateController()
        {
            // Each call constructs a new Controller from the current target, which is still null
            // before discovery succeeds.
            return new Controller(this._targetController);
        }

        private ControllerInfo FindController()
        {
            LookupDelegate byName = delegate()
            {
                // This path calls GetControllers without criteria, unlike the virtual-only path.
                return FindControllerByFilter(this.MatchSystemName);
            };

            LookupDelegate firstVirtual = FindFirstVirtualController;

            string name = this._state.SystemName;
            // An empty, missing or Unknown SystemName is treated as no preference, and Unknown is
            // also what the default state holds. Any other name is accepted only on an exact
            // match.
            if (name == null || name.Length == 0 || name == ControllerState.Unknown)
            {
                return LookupDriver(firstVirtual);
            }

            return LookupDriver(byName);
        }

        private ControllerInfo LookupDriver(LookupDelegate lookup)
        {
            // The delegate's implementation name labels every log line, so both lookup paths share
            // this retry loop.
            string name = DelegateUtility.GetImplementationName(lookup);
            this.LogInfo(name + " started");
            ControllerInfo info = null;
            // Up to four attempts, pausing 200 ms after each attempt that returns null. An attempt
            // that throws is logged and retried at once without the pause. After four misses the
            // result is null and the caller falls back to the default state.
            for (int i = 0; i < 4; ++i)
            {
                try
                {
                    info = lookup();
                    if (info != null)
                    {
                        string message = string.Format(
                            CultureInfo.CurrentCulture,
                            "{0} succeeded, system name: {1}, system id: {2}",
                            name,
                            info.SystemName,
                            info.SystemId.ToString("B"));
                        this.LogInfo(message);
                        return info;
                    }

                    // On the virtual path, each attempt already scans up to three times. A full
                    // miss therefore costs up to 12 scans plus 4 × 200 = 800 ms of sleep.
                    Thread.Sleep(200);
                }
                catch (Exception e)
                {
                    this.LogError(name + " threw: " + e.Message);
                }
            }

            this.LogInfo(name + " failed");
            return info;
        }

        private bool MatchSystemName(ControllerInfo info)
        {
            // Plain string equality is ordinal and case-sensitive, so a name that differs only in
            // case does not match.
            return this._state.SystemName == info.SystemName;
        }

        private ControllerInfo FindControllerByFilter(Predicate<ControllerInfo> predicate)
        {
            // Returns the first match in scanner order, or null when nothing matches or the scan
            // is empty.
            foreach (ControllerInfo info in this._scanner.GetControllers())
            {
                if (predicate(info))
                {
                    return info;
                }
            }

            return null;
        }

        private ControllerInfo FindFirstVirtualController()
        {
            this.LogInfo("FindFirstController");
            NetworkScannerSearchCriterias criteria = NetworkScannerSearchCriterias.Virtual;
            ControllerInfo newTarget = null;

            int c = 3;
            // Runs up to three scans back to back with no pause, stopping at the first scan that
            // returns any controller, and takes that scan's first element.
            while (c-- > 0 && newTarget == null)
            {
                ControllerInfo[] controllers = this._scanner.GetControllers(criteria);
                newTarget = controllers.Length > 0 ? controllers[0] : null;
            }

            if (newTarget == null)
                this.LogInfo("FindFirstController failed to find a controller");

            return newTarget;
        }

        private static ControllerState GetDefaultState()
        {
            // Built fresh on each call. SystemName Unknown here is the value FindController treats
            // like an empty name.
            ControllerState state = new ControllerState();
            state.Connected = false;
            state.RapidTaskRunning = false;
            state.Version = ControllerState.UnknownVersion;
            state.Modules = state.Programs = ControllerState.EmptyStrings;
            state.LoadedModules = ControllerState.EmptyStrings;
            state.LoadedProgram = String.Empty;
            state.Path = String.Empty;
            state.SystemName = ControllerState.Unknown;
            state.ActiveSubscriptions = ControllerState.EmptyStrings;
            return state;
        }

        /// <summary>
        /// A changed RAPID value is published twice: to keyed subscribers under its module and name
        /// key, and to generic subscribers as a SetRapidData operation carrying the same value.
        /// </summary>
        internal void Notify(RapidDataValue changed)
        {
            string key = RapidOperations.CreateSubscriptionKey(
                changed.Module, changed.Name);
            this.Notify(changed, key);
            this.Notify(new SetRapidData(changed));
        }

        /// <summary>
        /// Same double publication as the RAPID overload, keyed by the signal name alone and sent
        /// to generic subscribers as SetDigitalSignal.
        /// </summary>
        internal void Notify(DigitalSignalValue changed)
        {
            string key = IOOperations.CreateSubscriptionKey(changed.Name);
            this.Notify(changed, key);
            this.Notify(new SetDigitalSignal(changed));
        }

        internal void Notify(object value, string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                // The value is submitted as an update request with a one-key list, which the keyed
                // manager compares against subscribers' query lists.
                Submit submit = new Submit(
                    value,
                    "http://schemas.microsoft.com/xw/2004/10/dssp.html:UpdateRequest",
                    new string[] { key });
                this._keySubscriptions.Post(submit);
            }
            else
            {
                base.LogError("No key present for RaiseEvent() call");
            }
        }

        internal void Notify<TBody, TResponse>(Update<TBody, TResponse> op)
            where TBody : new()
            where TResponse : IPort, new()
        {
            // Sends the whole operation to generic subscribers only.
            base.SendNotification<Update<TBody, TResponse>>(this._genericSubscriptions, op);
        }

        private void StartScanner()
        {
            NetworkScannerSearchCriterias criteria = NetworkScannerSearchCriterias.Virtual;
            this._scanner.GetControllers(criteria);
        }

        internal InsertSubscription CreateSubscription(SubscribeRequestType request, QueryTypeBuilder builder)
        {
            // The insert request is made from the subscriber, the expiration and the builder's
            // query strings; the query list is then assigned again on the body.
            InsertSubscriptionMessage message = new InsertSubscriptionMessage(
                request.Subscriber,
                request.Expiration,
                builder.ToArray());
            InsertSubscription post = new InsertSubscription(message);

            // Bug workaround due to custom subscription manager
            post.Body.QueryList = builder.ToArray();
            return post;
        }

        private ControllerState GetCurrentState(ControllerInfo info)
        {
            // An exception outside the module and program block, such as from IsTaskRunning or the
            // signal lookups, propagates to UpdateState, which then stores the default state.
            ControllerState state = new ControllerState();
            state.SystemName = info.SystemName;
            state.Path = info.BaseDirectory.FullName;

            // Is connected
            state.Connected = true;

            // Get RAPID execution state
            state.RapidTaskRunning = this._rapid.IsTaskRunning();

            // Get target controller version number
            state.Version = info.Version.ToString();
            try
            {
                // A failure in either call resets both lists, so Modules and Programs are not left
                // half-filled from a single pass.
                state.Modules = this._rapid.GetModules();
                state.Programs = this._rapid.GetPrograms();
            }
            catch (Exception)
            {
                base.LogError("RAPID Module/Program lookup failed, check that HOME$\\ACM_Rapid folder exists and there is no '(' sign in the robot controller system path.");
                state.Modules = ControllerState.EmptyStrings;
                state.Programs = ControllerState.EmptyStrings;
            }

            state.LoadedProgram = this._rapid.CurrentProgram;
            state.LoadedModules = this._rapid.GetTaskModules();

            // Get controller IO Device AliasName values
            state.DigitalInputSignals = this._io.GetDigitalInputSignals();
            state.DigitalOutputSignals = this._io.GetDigitalOutputSignals();
            state.ActiveSubscriptions = this.GetActiveSubscriptions();
            return state;
        }

        private string[] GetActiveSubscriptions()
        {
            // IO subscriptions come first, then RAPID ones; the lists are concatenated without
            // removing duplicates.
            List<string> list = new List<string>();
            list.AddRange(this._io.GetActiveSubscriptions());
            list.AddRange(this._rapid.GetActiveSubscriptions());
            return list.ToArray();
        }

        internal ControllerState UpdateState()
        {
            // Covers the case where no initial-state configuration was loaded.
            if (this._state == null)
                this._state = new ControllerState();

            // look up a target controller if none is known yet
            if (this._targetController == null)
            {
                // Discovery is retried on every call until a controller is found. After that, the
                // cached target is used even if later reads fail.
                this._targetController = this.FindController();
            }

            try
            {
                // While no controller is found, the reply is the default state and _state keeps
                // the configured SystemName, so a later discovery still looks for that system.
                if (this._targetController == null)
                    return GetDefaultState();
                this._state = this.GetCurrentState(this._targetController);
            }
            catch
            {
                // A read failure stores the default state, which replaces the configured
                // SystemName in _state with Unknown.
                this._state = GetDefaultState();
                this.LogInfo("Exception in GetState()");
            }

            return this._state;
        }

        /// <summary>
        /// A parameterless lookup, so LookupDriver can run either discovery path and name it in its
        /// log messages.
        /// </summary>
        private delegate ControllerInfo LookupDelegate();

    }

}
