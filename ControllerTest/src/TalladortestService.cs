/*
 * Runs a fixed sequence of calls against a controller partner and a joint-stream partner when it
 * receives a Get, records results in a TestState, and replies with that state. Each step posts a
 * request and returns a CCR Choice, and the Get handler yields on it before the next step begins.
 * The success branch logs or stores data, and the fault branch goes to TestFailed. The mutable
 * fields _controllerState, _test and _state carry data from one step to the next. Start registers
 * persistent receivers for the three notification ports, and the subscription steps then send
 * partner notifications to those ports.
 */
#region Using Directives

using Microsoft.Ccr.Core;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using System.Text;
using System.Collections.Generic;
using Microsoft.Dss.Core;
using System;
using System.Globalization;
using W3C.Soap;
using System.ComponentModel;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.Core.Attributes;
using DRAVEVIO.Robotics.ACPM;
using System.Threading;
using Robotics.QuariLia;
using Proxy = DRAVEVIO.Robotics.ACPM;
#endregion

namespace ControllerTest
{

    #region Talladortest Service Definition
    /// <summary>
    /// Talladortest service.
    /// </summary>
    [Contract(Contract.Identifier)]
    [DisplayName("DRAVEVIO Controller Test")]
    [Description("DRAVEVIO Controller Test Service.")]
    public class TalladortestService : DsspServiceBase
    {
        // Notified about JointStream change
        int _jointNotifyCounter = 0;

        // Variables related to the controller
        [Partner("Controller", CreationPolicy = PartnerCreationPolicy.CreateAlways, Contract = Proxy.Contract.Identifier)]
        private Proxy.ControllerOperations _controller = new Proxy.ControllerOperations();
        /// <summary>
        /// Stays null until GetStateSucceeded fills it. LoadProgram reads Programs[0] from it and
        /// throws if it is still null or has no programs.
        /// </summary>
        private DRAVEVIO.Robotics.ACPM.ControllerState _controllerState = null;
        /// <summary>
        /// The one module name used by ListRapidData, GetRapidData, SetRapidData and
        /// SubscribeRapidData, so they all read and write data in the same module.
        /// </summary>
        private string _moduleName = "MainModule";

        // Variables related to JointStream
        [Partner("JointStream", CreationPolicy = PartnerCreationPolicy.CreateAlways, Contract = Robotics.QuariLia.Contract.Identifier)]
        private QuariLiaOperations _jointStream = new QuariLiaOperations();
        /// <summary>
        /// Passed to the joint stream's Subscribe as the target for JointValuesEvent notifications.
        /// The persistent receiver set up in Start drains it into NotifyJoints.
        /// </summary>
        private Port<JointValuesEvent> _jointStreamNotify = new Port<JointValuesEvent>();

        // Main Port
        private TestState _state = new TestState();
        /// <summary>
        /// AllowMultipleInstances = false gives this service one port at the /talladortest path.
        /// </summary>
        [ServicePort("/talladortest", AllowMultipleInstances = false)]
        private TalladortestOperations _mainPort = new TalladortestOperations();
        /// <summary>
        /// Target port for the digital-signal subscription made in SubscribeIO. Each change arrives
        /// as a SetDigitalSignal message and is handled by NotifyIOChanged.
        /// </summary>
        private Port<Proxy.SetDigitalSignal> _ioNotify = new Port<Proxy.SetDigitalSignal>();
        /// <summary>
        /// Target port for the RAPID-data subscription made in SubscribeRapidData. Changes arrive
        /// as SetRapidData messages and are handled by NotifyRapidChanged.
        /// </summary>
        private Port<Proxy.SetRapidData> _rapidNotify = new Port<Proxy.SetRapidData>();
        /// <summary>
        /// Label that a step sets before it posts its request. UpdateTestSucceeded prints it and
        /// then resets it. This works only because the exclusive Get handler keeps one request in
        /// flight at a time.
        /// </summary>
        private string _test = "Unknown";

        #region Constructor
        [Description("Default Service Constructor.")]
        public TalladortestService(DsspServiceCreationPort creationPort) :
            base(creationPort)
        {
        }
        #endregion

        #region Start call
        [Description("Start.")]
        protected override void Start()
        {
            // Base start-up runs first, then three receivers are activated with persist = true.
            // They keep handling every notification that arrives, including those that come after
            // the Get reply has been sent.
            base.Start();

            // Listen for the Notify from the IO partner.
            Activate(Arbiter.Receive(true, _ioNotify, NotifyIOChanged));

            // Listen for the Notify from the RAPID partner.
            Activate(Arbiter.Receive(true, _rapidNotify, NotifyRapidChanged));

            // Listen for the Notify from the JointStream partner.
            Activate(Arbiter.Receive(true, _jointStreamNotify, NotifyJoints));
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Runs the whole test in order and replies with the collected state only at the end. Each
        /// yielded Choice must finish before the next step starts, and later steps rely on earlier
        /// ones. GetState fills _controllerState, which LoadProgram needs. ListRapidData fills
        /// _state.InScope, which GetRapidData and SubscribeRapidData index. Exclusive, so a second
        /// Get starts only once this one has replied and the two never share that state.
        /// </summary>
        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            // The controller state is read first because LoadProgram depends on _controllerState.
            yield return this.GetState();
            yield return this.GetSystemInfo();
            // The joint stream is connected to the named system before the subscribe step, so the
            // subscription is made on a stream that already has a system.
            yield return this.ConnectV140();
            yield return this.SubscribeJointStream();
            yield return this.LoadProgram();
            yield return this.StartStopProgram(true);
            // Blocks this handler thread for 5000 ms, so the program started in the step above
            // runs for about five seconds before the stop request is posted.
            Thread.Sleep(5000);
            yield return this.StartStopProgram(false);
            // A 500 ms pause after stopping and another after the pointer reset put a fixed gap
            // before the next controller request.
            Thread.Sleep(500);
            yield return this.ResetProgramPointer();
            Thread.Sleep(500);
            yield return this.ListRapidData();
            yield return this.GetRapidData();
            yield return this.SetRapidData();
            yield return this.GetActiveMechanicalUnit();
            yield return this.GetDigitalInput();
            yield return this.SetDigitalOutput();
            // The two subscriptions come last. Their notifications keep arriving through the
            // receivers from Start after the reply below has been posted.
            yield return this.SubscribeIO();
            yield return this.SubscribeRapidData();

            // Send reply with updated state
            get.ResponsePort.Post(_state);
        }

        #endregion

        /// <summary>
        /// Posts a Connect with the system name "SystemV140" to the joint-stream partner. The
        /// update response goes to ConnectSucceeded and a fault goes to TestFailed.
        /// </summary>
        private Choice ConnectV140()
        {
            Connect connect = new Connect();
            connect.Body.SystemName = "SystemV140";
            _jointStream.Post(connect);
            return Arbiter.Choice(
                connect.ResponsePort,
                ConnectSucceeded,
                TestFailed
                );
        }

        /// <summary>
        /// Logs "Connect: Succeeded" through TraceSuccess, which goes through the two-argument
        /// Trace.
        /// </summary>
        private void ConnectSucceeded(DefaultUpdateResponseType response)
        {
            TraceSuccess("Connect");
        }

        #region SubscribeJointStream
        /// <summary>
        /// Subscribe posts the request and returns its response port. The Choice waits on that
        /// port, so the step ends only when the subscription is confirmed or has failed.
        /// </summary>
        [Description("Subscribe to JointStream.")]
        private Choice SubscribeJointStream()
        {
            return Arbiter.Choice(_jointStream.Subscribe(_jointStreamNotify), SubscribeSucceeded, TestFailed);
        }
        #endregion

        #region NotifyJoints
        /// <summary>
        /// Logs once per 333 joint notifications to keep the log volume down. For example, the
        /// 333rd event raises the counter to 333, logs, and resets it to 0, so the next log comes
        /// at the 666th event.
        /// </summary>
        [Description("Notify joints.")]
        private void NotifyJoints(JointValuesEvent e)
        {
            if (++_jointNotifyCounter == 333)
            {
                _jointNotifyCounter = 0;
                LogInfo("Notification from joints...");
            }
        }
        #endregion

        #region TestFailed
        /// <summary>
        /// Fault branch shared by every step. It marks the result as failed and logs before it
        /// throws, so _state.Result already shows the failure when the exception leaves the Choice.
        /// </summary>
        [Description("Test has failed.")]
        private void TestFailed(Fault response)
        {
            _state.Result = "Not Ok: Test Failed, see VPL log";
            LogError("The Test Failed");
            throw new InvalidOperationException("Test Failed!!!");
        }
        #endregion

        #region UpdateTestSucceeded
        /// <summary>
        /// Success branch for update-style steps such as SetRapidData, LoadProgram,
        /// ResetProgramPointer, SetDigitalOutput and StartStopProgram. Each of these sets _test
        /// first. For example, StartStopProgram produces "StartStop: Succeeded". The reset to
        /// "Unknown" means a step that forgets to set the label logs "Unknown" instead of the
        /// previous step's name.
        /// </summary>
        [Description("Update test has succeeded.")]
        private void UpdateTestSucceeded(DefaultUpdateResponseType response)
        {
            TraceSuccess(_test);
            _test = "Unknown";
        }
        #endregion

        #region GetActiveMechanicalUnit
        /// <summary>
        /// Requests the controller's active mechanical unit. The reply is stored as a whole in
        /// _state.MechanicalUnit.
        /// </summary>
        [Description("Get the active mechanical unit.")]
        private Choice GetActiveMechanicalUnit()
        {
            Proxy.GetActiveMechanicalUnit request = new Proxy.GetActiveMechanicalUnit();
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                GetActiveMechanicalUnitSucceeded,
                TestFailed);
        }
        #endregion

        #region GetActiveMechanicalUnitSucceeded
        [Description("Get active mechanical unit succeeded.")]
        private void GetActiveMechanicalUnitSucceeded(Proxy.MechanicalUnitData mech)
        {
            _state.MechanicalUnit = mech;
        }
        #endregion

        #region GetDigitalInput
        /// <summary>
        /// Reads the digital signal named "AcpmInput". SubscribeIO later watches this same signal
        /// for changes.
        /// </summary>
        [Description("Get digital input.")]
        private Choice GetDigitalInput()
        {
            Proxy.DigitalSignalNameRef namedigitalsignal = new Proxy.DigitalSignalNameRef();
            namedigitalsignal.Name = "AcpmInput";
            Proxy.GetDigitalSignal request = new Proxy.GetDigitalSignal(namedigitalsignal);
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                GetIOValueSucceeded,
                TestFailed);
        }
        #endregion

        #region GetIOValueSucceeded
        /// <summary>
        /// Stores the signal value as text, so the boolean read back appears in the state as "True"
        /// or "False".
        /// </summary>
        [Description("Get IO value succeeded.")]
        private void GetIOValueSucceeded(Proxy.DigitalSignalValue dsv)
        {
            _state.ACPMInput = dsv.Value.ToString();
        }
        #endregion

        #region GetRapidData
        /// <summary>
        /// Reads the first variable name that ListRapidData put in _state.InScope, within
        /// _moduleName.
        /// </summary>
        [Description("Get RAPID variable.")]
        private Choice GetRapidData()
        {
            Proxy.RapidDataNameRef dataval = new Proxy.RapidDataNameRef();
            dataval.Name = _state.InScope[0];
            dataval.Module = _moduleName;
            Proxy.GetRapidData request = new Proxy.GetRapidData(dataval);
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                GetRapidDataSucceeded,
                TestFailed);
        }
        #endregion

        #region GetRapidDataSucceeded

        /// <summary>
        /// Builds a path-style line from the reply. For example, module "MainModule", name "reg1"
        /// and value "5" give "/MainModule/reg1 = 5".
        /// </summary>
        [Description("Get RAPID variable succeeded.")]
        private void GetRapidDataSucceeded(Proxy.RapidDataValue value)
        {
            _state.InScopeValue = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "/{0}/{1} = {2}",
                value.Module,
                value.Name,
                value.Value);
        }
        #endregion

        #region SetRapidData
        /// <summary>
        /// Writes the text "TRUE" to the variable "IsValid" in _moduleName. The value is sent as a
        /// string, matching the string Value field used by RapidDataValue.
        /// </summary>
        [Description("Set RAPID variable.")]
        private Choice SetRapidData()
        {
            _test = "SetRapidData";
            Proxy.RapidDataValue dataval = new Proxy.RapidDataValue();
            dataval.Module = _moduleName;
            dataval.Name = "IsValid";
            dataval.Value = "TRUE";
            Proxy.SetRapidData request = new Proxy.SetRapidData(dataval);
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                UpdateTestSucceeded,
                TestFailed);
        }
        #endregion

        #region GetState
        /// <summary>
        /// Posts a Get to the controller partner. The whole ControllerState it returns goes to
        /// GetStateSucceeded.
        /// </summary>
        [Description("Get state.")]
        private Choice GetState()
        {
            Proxy.Get request = new Proxy.Get();
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort, GetStateSucceeded, TestFailed);
        }
        #endregion

        #region GetStateSucceeded
        [Description("Get state succeeded.")]
        private void GetStateSucceeded(Proxy.ControllerState response)
        {
            // LoadProgram and TraceControllerState use this state.
            _controllerState = response;
            TraceControllerState(_controllerState);
        }
        #endregion

        #region GetSystemInfo
        /// <summary>
        /// Asks the controller for system information. The reply's identity fields are copied into
        /// _state.
        /// </summary>
        private Choice GetSystemInfo()
        {
            Proxy.GetSystemInfo request = new Proxy.GetSystemInfo();
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                GetSystemInfoSucceeded,
                TestFailed);
        }
        #endregion

        #region GetSystemInfoSucceeded
        /// <summary>
        /// Copies only Id, Name and IPAddress into the test state. Other fields of SystemInfo are
        /// not kept.
        /// </summary>
        private void GetSystemInfoSucceeded(Proxy.SystemInfo info)
        {
            _state.SystemId = info.Id;
            _state.SystemName = info.Name;
            _state.IPAddress = info.IPAddress;
        }
        #endregion

        #region ListRapidData
        /// <summary>
        /// Lists the RAPID data declared in _moduleName. The _test label set here is not consumed
        /// by this step's own success branch, and it stays until the next step overwrites it.
        /// </summary>
        [Description("List RAPID data.")]
        private Choice ListRapidData()
        {
            _test = "ListRapidData";
            Proxy.RapidModuleNameRef data = new Proxy.RapidModuleNameRef();
            data.Name = _moduleName;
            Proxy.ListRapidData request = new Proxy.ListRapidData(data);
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                ListRapidDataResponse,
                TestFailed);
        }
        #endregion

        #region ListRapidDataResponse
        /// <summary>
        /// Logs the module name from the reply and replaces _state.InScope with the returned item
        /// names. Later steps index element 0 of this list.
        /// </summary>
        [Description("List RAPID variable response.")]
        private void ListRapidDataResponse(Proxy.RapidList data)
        {
            LogInfo(data.Module);
            _state.InScope = data.Items;
        }
        #endregion

        #region LoadProgram
        /// <summary>
        /// The guard fails the step at once with an exception when no controller state was captured
        /// or the controller reports no programs. In that case no request is posted.
        /// </summary>
        [Description("Load a program.")]
        private Choice LoadProgram()
        {
            _test = "LoadProgram";
            if (null == _controllerState ||
                0 == _controllerState.Programs.Length)
            {
                // error
                LogError("Load Program Failed");
                throw new InvalidOperationException();
            }
            Proxy.RapidNameRef progname = new Proxy.RapidNameRef();
            // Always loads the first program that the controller reported.
            progname.Name = _controllerState.Programs[0];
            Proxy.LoadRapid request = new Proxy.LoadRapid(progname);
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                UpdateTestSucceeded,
                TestFailed);
        }
        #endregion

        #region ResetProgramPointer
        /// <summary>
        /// Posts a reset-program-pointer request with a new, empty body object. Success is logged
        /// as "Reset Program Pointer: Succeeded".
        /// </summary>
        [Description("Reset program pointer.")]
        private Choice ResetProgramPointer()
        {
            _test = "Reset Program Pointer";
            Proxy.ResetProgramPointer request = new Proxy.ResetProgramPointer();
            request.Body = new Proxy.ResetProgramPointerRequest();
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                UpdateTestSucceeded,
                TestFailed);
        }
        #endregion

        #region SetDigitalOutput
        /// <summary>
        /// Sets the digital output "AcpmOutput" to true through SetDigitalSignal. This is a
        /// different signal from the input read in GetDigitalInput.
        /// </summary>
        [Description("Set digital output.")]
        private Choice SetDigitalOutput()
        {
            _test = "SetDigitalOutput";
            Proxy.DigitalSignalValue value = new Proxy.DigitalSignalValue();
            value.Value = true;
            value.Name = "AcpmOutput";
            Proxy.SetDigitalSignal request = new Proxy.SetDigitalSignal(value);
            _controller.Post(request);
            return Arbiter.Choice(request.ResponsePort,
                UpdateTestSucceeded,
                TestFailed);
        }
        #endregion

        #region StartStopProgram
        /// <summary>
        /// One method serves both directions. start = true starts the RAPID task and false stops
        /// it, and both log under the same "StartStop" label.
        /// </summary>
        [Description("Start stop program.")]
        private Choice StartStopProgram(bool start)
        {
            _test = "StartStop";
            Proxy.StartStopRequest request = new Proxy.StartStopRequest();
            request.Start = start;
            Proxy.StartStopRapidTask startStop = new Proxy.StartStopRapidTask(request);
            _controller.Post(startStop);
            return Arbiter.Choice(startStop.ResponsePort,
                UpdateTestSucceeded,
                TestFailed);
        }
        #endregion

        #region SubscribeIO
        /// <summary>
        /// Subscribes to changes on "AcpmInput" only. Notifications go to _ioNotify, and the Choice
        /// waits for the subscribe response itself.
        /// </summary>
        [Description("Subscribe IO.")]
        private Choice SubscribeIO()
        {
            _test = "Subscribe IO";
            Proxy.DigitalSignalSubscriptionRequest request = new Proxy.DigitalSignalSubscriptionRequest();
            request.Signals = new string[] { "AcpmInput" };
            return Arbiter.Choice(_controller.SubscribeDigitalSignal(request, _ioNotify), SubscribeSucceeded, TestFailed);
        }
        #endregion

        #region SubscribeSucceeded
        /// <summary>
        /// Shared success branch for all three subscribe steps. It only logs, so the log does not
        /// say which subscription succeeded.
        /// </summary>
        [Description("Subscribe succeeded.")]
        private void SubscribeSucceeded(SubscribeResponseType resp)
        {
            LogInfo("Subscribe succeeded");
        }
        #endregion

        #region NotifyIOChanged
        /// <summary>
        /// Invoked by the persistent receiver for every IO notification. The message content is not
        /// examined.
        /// </summary>
        [Description("Notify IO has changed.")]
        private void NotifyIOChanged(Proxy.SetDigitalSignal value)
        {
            LogInfo("Notification: IO signal changed...");
        }
        #endregion

        #region NotifyRapidChanged
        /// <summary>
        /// Invoked by the persistent receiver for every RAPID-data notification. Only a fixed line
        /// is logged.
        /// </summary>
        [Description("Notify RAPID variable has changed.")]
        private void NotifyRapidChanged(Proxy.SetRapidData value)
        {
            LogInfo("Notification: RAPID data changed...");
        }
        #endregion

        #region SubscribeRapidData
        /// <summary>
        /// Subscribes to the same variable that GetRapidData read, element 0 of InScope in
        /// _moduleName. The module/name path is logged before the request is made.
        /// </summary>
        [Description("Subscribe RAPID variable.")]
        private Choice SubscribeRapidData()
        {
            Proxy.RapidDataNameRef dataval = new Proxy.RapidDataNameRef();
            dataval.Name = _state.InScope[0];
            dataval.Module = _moduleName;
            LogInfo("Subscribing to: " + dataval.Module + "/" + dataval.Name);
            Proxy.RapidDataSubscriptionRequest request = new Proxy.RapidDataSubscriptionRequest();
            request.Names = new Proxy.RapidDataNameRef[] { dataval };
            return Arbiter.Choice(_controller.SubscribeRapidData(request, _rapidNotify), SubscribeSucceeded, TestFailed);
        }
        #endregion

        #region TraceControllerState
        /// <summary>
        /// On a null state, marks the test result as failed and logs an error, but it returns
        /// without throwing, so the sequence continues. Otherwise it logs each field on its own
        /// line, and the array fields go through the string[] overload of Trace.
        /// </summary>
        [Description("Trace controller state.")]
        private void TraceControllerState(DRAVEVIO.Robotics.ACPM.ControllerState state)
        {
            if (null == state)
            {
                _state.Result = "Not Ok: Test Failed, see VPL log";
                LogError("Trace Controller State Failed");
                return;
            }
            Trace("Controller Path", state.Path);
            Trace("Version", state.Version);
            Trace("System Name", state.SystemName);
            Trace("Loaded Program", state.LoadedProgram);
            Trace("Loaded Modules", state.LoadedModules);
            Trace("Programs", state.Programs);
            Trace("Modules", state.Modules);
        }
        #endregion


        #region Trace
        /// <summary>
        /// Joins the array after the prefix with ", " separators. For example, prefix "Programs"
        /// with {"A", "B"} logs "Programs: A, B", and an empty array logs just "Programs: ".
        /// </summary>
        [Description("Trace.")]
        private void Trace(string prefix, string[] data)
        {
            StringBuilder value = new StringBuilder();
            value.AppendFormat("{0}: ", prefix);
            if (data.Length > 0)
                value.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, data[0]);
            for (int i = 1; i < data.Length; i++)
            {
                value.Append(", ");
                value.Append(data[i]);
            }
            LogInfo(value.ToString());
        }
        #endregion

        #region Trace
        /// <summary>
        /// Logs a single value as "prefix: data". For example, "Version: 6.0".
        /// </summary>
        [Description("Trace.")]
        private void Trace(string prefix, string data)
        {
            LogInfo(prefix + ": " + data);
        }
        #endregion

        #region TraceSuccess
        /// <summary>
        /// Builds the success line shared by all steps as "&lt;op&gt;: Succeeded". For example,
        /// "SetDigitalOutput: Succeeded".
        /// </summary>
        [Description("Trace succeeded.")]
        private void TraceSuccess(string op)
        {
            this.Trace(op, "Succeeded");
        }
        #endregion

    }
    #endregion
}
