/*
 * Declares the DSS messages for RAPID variables, and RapidOperations, which carries them out
 * against the controller's default task T_ROB1. Most methods open a short-lived connection through
 * GetController inside a using block. Each method that changes the controller holds Rapid
 * mastership while doing so. Load checks a name against the Programs and Modules of a freshly
 * obtained ControllerState, then loads it from the ACM_Rapid directory by file extension.
 * Subscriptions and the execution-status handler attach through the long-lived event connection.
 * Each subscribed variable gets a ModuleSink, kept in _active under its key, that notifies the
 * service on every value change.
 */
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using System;
using System.ComponentModel;
using DRAVEVIO.Robotics.Controllers.RapidDomain;
using DRAVEVIO.Robotics.Controllers;
using W3C.Soap;
using System.Collections.Generic;
using DRAVEVIO.Robotics.Controllers.FileSystemDomain;
using System.Diagnostics;

namespace DRAVEVIO.Robotics.ACPM
{
    #region RAPID service operations
    /// <summary>
    /// Add subscription for a specific RAPID variable.
    /// </summary>
    [Description("Add subscription for a specific RAPID variable.")]
    public class AddRapidSubscription : Update<RapidDataNameRef, PortSet<DefaultUpdateResponseType, Fault>>
    {
    }

    /// <summary>
    /// Get the value of a RAPID variable in a RAPID module.
    /// </summary>
    [Description("Receive the value of a RAPID variable in a RAPID module.")]
    public class GetRapidData : Get<RapidDataNameRef, PortSet<RapidDataValue, Fault>>
    {
        public GetRapidData()
        {
        }

        /// <summary>
        /// The body and response port have the same shapes that RapidOperations.GetRapidData takes.
        /// </summary>
        public GetRapidData(RapidDataNameRef body)
            : base(body)
        {
        }

        public GetRapidData(RapidDataNameRef body, PortSet<RapidDataValue, Fault> responsePort)
            : base(body, responsePort)
        {
        }
    }

    /// <summary>
    /// List variables in a specific RAPID module.
    /// </summary>
    [Description("Receive the names of RAPID variables in a RAPID module.")]
    public class ListRapidData : Get<RapidModuleNameRef, PortSet<RapidList, Fault>>
    {
        public ListRapidData()
        {
        }

        /// <summary>
        /// The body names a module. The reply is a RapidList of that module's variable names,
        /// without values.
        /// </summary>
        public ListRapidData(RapidModuleNameRef body)
            : base(body)
        {
        }

        public ListRapidData(RapidModuleNameRef body, PortSet<RapidList, Fault> responsePort)
            : base(body, responsePort)
        {
        }
    }

    /// <summary>
    /// Set the value of a RAPID variable in a specific RAPID module.
    /// </summary>
    [Description("Assign a value to a RAPID variable in a module.")]
    public class SetRapidData : Update<RapidDataValue, PortSet<DefaultUpdateResponseType, Fault>>
    {
        /// <summary>
        /// Besides writes, this is the notification type of SubscribeRapidData, whose notification
        /// port is Port&lt;SetRapidData&gt;.
        /// </summary>
        public SetRapidData()
        {
        }

        public SetRapidData(RapidDataValue body)
            : base(body)
        {
        }

        public SetRapidData(RapidDataValue body, PortSet<DefaultUpdateResponseType, Fault> responsePort)
            : base(body, responsePort)
        {
        }
    }

    /// <summary>
    /// Subscribe to a RAPID variable.
    /// </summary>
    [Description("Subscribes to value changes on a RAPID variable.")]
    public class SubscribeRapidData : Subscribe<RapidDataSubscriptionRequest, PortSet<SubscribeResponseType, Fault>, Port<SetRapidData>>
    {
    }
    #endregion

    public class RapidOperations : OperationImplementation
    {
        /// <summary>
        /// Outer prefix of every key built by CreateSubscriptionKey.
        /// </summary>
        public static readonly string SubscriptionPrefix = "Rapid";
        /// <summary>
        /// The task that GetDefaultTask and ResetProgramPointer work on.
        /// </summary>
        private static readonly string _task = "T_ROB1";
        /// <summary>
        /// Ends in a slash. Load prepends it directly to a file name, so "Main.pgf" becomes
        /// "ACM_Rapid/Main.pgf".
        /// </summary>
        private static readonly string _rapidDir = "ACM_Rapid/";
        private ControllerState _activeState;
        /// <summary>
        /// Maps subscription keys to their sinks. GetNewSubscriptionKey consults it to skip
        /// references that are already subscribed.
        /// </summary>
        private Dictionary<string, ModuleSink> _active = new Dictionary<string, ModuleSink>();
        /// <summary>
        /// Starts as Unknown. Only a successful Load of a .pgf file changes it, so loading modules
        /// leaves it as it was.
        /// </summary>
        private string _program = ControllerState.Unknown;

        public RapidOperations(ControllerService service)
            : base(service)
        {
        }

        public string CurrentProgram
        {
            get { return _program; }
        }

        /// <summary>
        /// Returns bare file names of .mod files in the RAPID directory of the controller file
        /// system, not modules loaded into the task.
        /// </summary>
        public string[] GetModules()
        {
            return GetRapidFiles("*.mod");
        }

        public string[] GetPrograms()
        {
            return GetRapidFiles("*.pgf");
        }

        /// <summary>
        /// A status other than Running, such as Stopped, gives false.
        /// </summary>
        public bool IsTaskRunning()
        {
            using (Controller controller = GetController())
            {
                if (controller.Rapid.ExecutionStatus == ExecutionStatus.Running)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Returns a live view of _active's keys, not a copy. A Subscribe that adds a key while a
        /// caller is enumerating makes the enumerator throw.
        /// </summary>
        public IEnumerable<string> GetActiveSubscriptions()
        {
            return _active.Keys;
        }

        /// <summary>
        /// Reads over a fresh connection without taking mastership. On success it posts exactly one
        /// RapidDataValue. On failure it throws to the caller instead of posting a Fault.
        /// </summary>
        public void GetRapidData(RapidDataNameRef @ref, PortSet<RapidDataValue, Fault> port)
        {
            using (Controller controller = GetController())
            {
                Task t = GetDefaultTask(controller);
                // A missing module or variable becomes an ArgumentException.
                DRAVEVIO.Robotics.Controllers.RapidDomain.Module m = t.GetModule(@ref.Module);
                if (m == null)
                    throw new ArgumentException("Module not found");
                RapidData r = m.GetRapidData(@ref.Name);
                if (r == null)
                    throw new ArgumentException("Data not found", @ref.Name);
                port.Post(new RapidDataValue(@ref.Name, @ref.Module, r.StringValue));
            }
        }

        /// <summary>
        /// Lists modules currently loaded in T_ROB1. GetModules instead lists .mod files on disk.
        /// </summary>
        public string[] GetTaskModules()
        {
            using (Controller controller = GetController())
            {
                List<string> modules = new List<string>();
                Task task = GetDefaultTask(controller);
                foreach (DRAVEVIO.Robotics.Controllers.RapidDomain.Module module in task.GetModules())
                {
                    modules.Add(module.Name);
                }
                return modules.ToArray();
            }
        }

        public void ListRapidData(string moduleName, PortSet<RapidList, Fault> response)
        {
            RapidList list = null;
            // The result is built inside the using block but posted after it, so the connection is
            // already released when the reply goes out. If anything throws, list stays null and
            // nothing is posted.
            using (Controller controller = GetController())
            {
                Task task = GetDefaultTask(controller);
                RapidSymbolSearchProperties search = RapidSymbolSearchProperties.CreateDefaultForData();
                search.Recursive = true;

                DRAVEVIO.Robotics.Controllers.RapidDomain.Module module = task.GetModule(moduleName);
                if (module == null)
                    throw new ArgumentException("Module could not be found.", moduleName);
                RapidSymbol[] symbols = module.SearchRapidSymbol(search);
                string[] names = new string[symbols.Length];
                for(int i = 0; i < names.Length; i++)
                {
                    names[i] = symbols[i].Name;
                }
                list = new RapidList(moduleName, names);
            }
            response.Post(list);
        }

        /// <summary>
        /// Preconditions: the name must match an entry in Programs or Modules, ignoring case; the
        /// controller must be in Auto mode; mastership must be obtainable. For example, "Main.pgf"
        /// becomes "ACM_Rapid/Main.pgf" and is loaded with LoadProgramFromFile in Replace mode,
        /// after which CurrentProgram becomes "Main.pgf".
        /// </summary>
        public void Load(string name)
        {
            if (!IsProgramOrModuleAvailable(name))
            {
                throw new ArgumentException("Program or Module not available", name);
            }

            string target = _rapidDir + name;

            using (Controller controller = GetController())
            {
                // Mastership is held across the mode check and the load. The inner using releases
                // it before the connection is disposed.
                using (Mastership.Request(controller.Rapid))
                {
                    if (controller.OperatingMode != ControllerOperatingMode.Auto)
                        throw new InvalidOperationException("The controller must be in Auto mode");
                    Task task = GetDefaultTask(controller);
                    // Debug.Assert is compiled only into DEBUG builds, so release builds skip this
                    // check.
                    Debug.Assert(task != null, "Bad State", "Task not present");
                    Loader loader = GetLoader(task, target);
                    if (!loader(target, RapidLoadMode.Replace))
                        throw new InvalidOperationException("Loading " + name + " failed");
                    // Only program files update CurrentProgram. A module load leaves it unchanged.
                    if (target.EndsWith(".pgf", StringComparison.CurrentCultureIgnoreCase))
                        _program = name;
                }
            }
        }

        /// <summary>
        /// Lets Load call either task load method through one signature.
        /// </summary>
        private delegate bool Loader(string path, RapidLoadMode loadMode);

        /// <summary>
        /// Chooses by extension, ignoring case: "x.MOD" maps to LoadModuleFromFile and "x.pgf" to
        /// LoadProgramFromFile. Any other extension throws inside Load's mastership block, and the
        /// using statements release both mastership and the connection.
        /// </summary>
        private static Loader GetLoader(Task task, string target)
        {
            if (target.EndsWith(".mod", StringComparison.OrdinalIgnoreCase))
            {
                return task.LoadModuleFromFile;
            }
            else if (target.EndsWith(".pgf", StringComparison.OrdinalIgnoreCase))
            {
                return task.LoadProgramFromFile;
            }
            else
            {
                throw new ArgumentException("Unknown file extension, can't load");
            }
        }

        /// <summary>
        /// Asks the service for a ControllerState. It searches Programs first, then Modules,
        /// comparing in the current culture while ignoring case. A name found in neither returns
        /// false.
        /// </summary>
        private bool IsProgramOrModuleAvailable(string name)
        {
            ControllerState state = Service.UpdateState();
            Predicate<string> predicate = 
                delegate(string s) 
                { return string.Compare(s, name, true, System.Globalization.CultureInfo.CurrentCulture) == 0; };
            string found = Array.Find<string>(state.Programs, predicate)
                ??
                Array.Find<string>(state.Modules, predicate);
            return found != null;
        }

        /// <summary>
        /// Raised on the event connection for every status change. It posts a StartStopRapidTask
        /// notification whose flag is true only for Running.
        /// </summary>
        private void OnExecutionStatusChanged(object sender, ExecutionStatusChangedEventArgs e)
        {
            StartStopRapidTask notify = new StartStopRapidTask();
            notify.Body = new StartStopRequest(e.Status == ExecutionStatus.Running);
            Service.Notify(notify);
        }

        /// <summary>
        /// Needs mastership like the other writes. It resolves T_ROB1 directly, which gives the
        /// same task as GetDefaultTask.
        /// </summary>
        public void ResetProgramPointer()
        {
            using (Controller controller = GetController())
            {
                using (Mastership.Request(controller.Rapid))
                {
                    Task task = controller.Rapid.GetTask(_task);
                    task.ResetProgramPointer();
                }
            }
        }

        /// <summary>
        /// Writes the text in value.Value to the variable's StringValue under mastership. A missing
        /// module or variable throws ArgumentException before anything is written.
        /// </summary>
        public void SetRapidData(RapidDataValue value)
        {
            using (Controller controller = GetController())
            {
                using (Mastership.Request(controller.Rapid))
                {
                    Task task = GetDefaultTask(controller);
                    DRAVEVIO.Robotics.Controllers.RapidDomain.Module m = task.GetModule(value.Module);
                    if (m == null)
                        throw new ArgumentException("Module not present");
                    RapidData d = m.GetRapidData(value.Name);
                    if (d == null)
                        throw new ArgumentException("Data not present", value.Name);
                    d.StringValue = value.Value;
                }
            }
        }

        /// <summary>
        /// Starting requires the controller state MotorsOn and throws InvalidOperationException
        /// otherwise. Stopping uses StopMode.Instruction and has no state check.
        /// </summary>
        public void StartStopRapidTask(bool start)
        {
            using (Controller controller = GetController())
            {
                using (Mastership.Request(controller.Rapid))
                {
                    if (start)
                    {
                        if (controller.State != DRAVEVIO.Robotics.Controllers.ControllerState.MotorsOn)
                            throw new InvalidOperationException();
                        controller.Rapid.Start(true);
                    }
                    else
                    controller.Rapid.Stop(StopMode.Instruction);
                }
            }
        }

        /// <summary>
        /// The handler is attached through the connection kept for events.
        /// </summary>
        public void StartSubsystem()
        {
            // Each call adds the handler again, so two calls produce two notifications per status
            // change.
            GetEventController().Rapid.ExecutionStatusChanged
                += OnExecutionStatusChanged;
        }

        /// <summary>
        /// Attaches through the connection kept for events. The first missing variable throws,
        /// leaving earlier ones subscribed.
        /// </summary>
        public void Subscribe(RapidDataNameRef[] names)
        {
            // Looks up every reference through the long-lived event connection, because a disposed
            // connection would raise no ValueChanged events.
            Task task = GetDefaultTask(GetEventController());
            foreach (RapidDataNameRef @ref in names)
            {
                RapidData data = task.GetRapidData(@ref.Module, @ref.Name);
                if (data == null)
                    throw new ArgumentException("Data is missing.", @ref.Name);
                string key = GetNewSubscriptionKey(@ref);
                // A reference already in _active gets a null key and is skipped without error. For
                // example, the same reference listed twice subscribes once.
                if (key != null)
                    Subscribe(key, @ref.Module, data);
            }
        }

        private Task GetDefaultTask(Controller ctrl)
        {
            return ctrl.Rapid.GetTask(_task);
        }

        private string[] GetRapidFiles(string filter)
        {
            List<string> rapidFiles = new List<string>();
            using (Controller controller = GetController())
            {
                string path = "//" + _rapidDir
                  + "/" + filter;
                using (DRAVEVIO.Robotics.Controllers.FileSystemDomain.FileSystem fs =
                    controller.FileSystem)
                {
                    foreach (ControllerFileSystemInfo fc in fs.GetFilesAndDirectories(path))
                    {
                        // Entries that are not files, such as directories, are skipped.
                        ControllerFileInfo fi = fc as ControllerFileInfo;
                        if (fi != null)
                        {
                            rapidFiles.Add(fi.Name);
                        }
                    }
                }
            }
            return rapidFiles.ToArray();
        }

        /// <summary>
        /// Returns the key when the reference is not yet subscribed and null when it is.
        /// </summary>
        private string GetNewSubscriptionKey(RapidDataNameRef @ref)
        {
            string key = CreateSubscriptionKey(@ref);
            return _active.ContainsKey(key) ? null : key;
        }

        /// <summary>
        /// Creates a subscription key consisting of the RAPID data name and the module the data variable belongs to.
        /// </summary>
        private static string CreateSubscriptionKey(RapidDataNameRef @ref)
        {
            return CreateSubscriptionKey(@ref.Module, @ref.Name);
        }

        internal static string CreateSubscriptionKey(string module, string name)
        {
            // Nests QueryTypeBuilder keys: the module and name are combined first, then wrapped
            // with SubscriptionPrefix. Two references with the same module and name therefore
            // share one key.
            return QueryTypeBuilder.CreateKey(SubscriptionPrefix, QueryTypeBuilder.CreateKey(module, name));
        }

        /// <summary>
        /// The sink is added to _active before the handler is attached. Dictionary.Add throws on an
        /// existing key, so callers check it with GetNewSubscriptionKey first.
        /// </summary>
        private void Subscribe(string key, string module, RapidData data)
        {
            ModuleSink sink = new ModuleSink(Service, module, data.Name);
            _active.Add(key, sink);
            data.ValueChanged += sink.OnDataChanged;
        }

        private void Rapid_ExecutionStatusChanged(object sender, ExecutionStatusChangedEventArgs e)
        {
            bool isRunning = false;
            if (e.Status == ExecutionStatus.Running)
                isRunning = true;
            _activeState.RapidTaskRunning = isRunning;
        }

        /// <summary>
        /// A struct. Creating the ValueChanged delegate from sink.OnDataChanged boxes a separate
        /// copy, so later changes to the copy stored in _active do not reach the handler.
        /// </summary>
        public struct ModuleSink
        {
            string _name;
            string _module;
            ControllerService _service;

            public ModuleSink(ControllerService service, string module, string name)
            {
                _service = service;
                _module = module;
                _name = name;
            }

            public void OnDataChanged(object sender, DataValueChangedEventArgs e)
            {
                // The cast assumes the handler is attached only to RapidData.ValueChanged. The
                // value is read from the sender, not from e.
                RapidData r = (RapidData)sender;
                RapidDataValue value = new RapidDataValue(Name, Module, r.StringValue);
                Service.Notify(value);
            }

            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            public string Module
            {
                get { return _module; }
                set { _module = value; }
            }

            public ControllerService Service
            {
                get { return _service; }
                set { _service = value; }
            }
        }
    }
}
