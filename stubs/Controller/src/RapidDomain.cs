// Plain stand-in for the robot controller SDK (not the real SDK): the RAPID domain of a virtual
// controller. Modules and their data are parsed from the system's HOME files (see
// VirtualSystem.cs); there is no RAPID interpreter, so a started task changes no data itself.
namespace DRAVEVIO.Robotics.Controllers.RapidDomain
{
    using System;
    using System.Globalization;

    public enum ExecutionStatus
    {
        Running,
        Stopped
    }

    public enum StopMode
    {
        Instruction
    }

    public enum RapidLoadMode
    {
        Replace
    }

    public class ExecutionStatusChangedEventArgs : EventArgs
    {
        private ExecutionStatus _status;

        public ExecutionStatusChangedEventArgs(ExecutionStatus status)
        {
            _status = status;
        }

        public ExecutionStatus Status
        {
            get { return _status; }
        }
    }

    public class DataValueChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The RAPID domain of one controller connection; state and events are the system's.
    /// </summary>
    public class Rapid
    {
        private VirtualSystem _model;

        internal Rapid(VirtualSystem model)
        {
            _model = model;
        }

        internal VirtualSystem Model
        {
            get { return _model; }
        }

        public event EventHandler<ExecutionStatusChangedEventArgs> ExecutionStatusChanged
        {
            add { _model.ExecutionStatusChanged += value; }
            remove { _model.ExecutionStatusChanged -= value; }
        }

        public ExecutionStatus ExecutionStatus
        {
            get { return _model.ExecutionStatus; }
        }

        /// <summary>
        /// The only task is T_ROB1; any other name gives null.
        /// </summary>
        public Task GetTask(string name)
        {
            return name == "T_ROB1" ? new Task(_model) : null;
        }

        /// <summary>
        /// Throws when no module is loaded.
        /// </summary>
        public void Start(bool regain)
        {
            _model.SetExecutionStatus(this, ExecutionStatus.Running);
        }

        public void Stop(StopMode mode)
        {
            _model.SetExecutionStatus(this, ExecutionStatus.Stopped);
        }
    }

    /// <summary>
    /// The task T_ROB1. Paths are relative to the system's HOME folder.
    /// </summary>
    public class Task
    {
        private VirtualSystem _model;

        internal Task(VirtualSystem model)
        {
            _model = model;
        }

        public Module[] GetModules()
        {
            return _model.GetModules();
        }

        /// <summary>
        /// Null when no module of that name (ignoring case) is loaded.
        /// </summary>
        public Module GetModule(string name)
        {
            return _model.GetModule(name);
        }

        /// <summary>
        /// Null when the module or the data is missing.
        /// </summary>
        public RapidData GetRapidData(string module, string name)
        {
            Module m = GetModule(module);
            return m == null ? null : m.GetRapidData(name);
        }

        public bool LoadModuleFromFile(string path, RapidLoadMode mode)
        {
            _model.LoadModule(path);
            return true;
        }

        public bool LoadProgramFromFile(string path, RapidLoadMode mode)
        {
            _model.LoadProgram(path);
            return true;
        }

        /// <summary>
        /// Not allowed while the task runs; otherwise there is nothing to move in the stand-in.
        /// </summary>
        public void ResetProgramPointer()
        {
            if (_model.ExecutionStatus == ExecutionStatus.Running)
                throw new InvalidOperationException("The task is running");
        }
    }

    public class Module
    {
        private string _name;
        private RapidData[] _data;

        internal Module(string name, RapidData[] data)
        {
            _name = name;
            _data = data;
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Null when the module declares no data of that name (ignoring case).
        /// </summary>
        public RapidData GetRapidData(string name)
        {
            return Array.Find(_data, delegate(RapidData d) { return string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// All data of the module, in declaration order (the stand-in keeps module-level data
        /// only, so there are no nested scopes to search).
        /// </summary>
        public RapidSymbol[] SearchRapidSymbol(RapidSymbolSearchProperties search)
        {
            RapidSymbol[] symbols = new RapidSymbol[_data.Length];
            Array.Copy(_data, symbols, _data.Length);
            return symbols;
        }
    }

    public class RapidSymbolSearchProperties
    {
        private bool _recursive;

        public static RapidSymbolSearchProperties CreateDefaultForData()
        {
            return new RapidSymbolSearchProperties();
        }

        public bool Recursive
        {
            get { return _recursive; }
            set { _recursive = value; }
        }
    }

    public class RapidSymbol
    {
        private string _name;

        internal RapidSymbol(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }

    /// <summary>
    /// One declared data item; the object lives in the system's model, so handlers stay attached
    /// after the controller that gave it is disposed.
    /// </summary>
    public class RapidData : RapidSymbol
    {
        private string _type;
        private string _storage;
        private string _value;
        private readonly object _lock = new object();

        internal RapidData(string name, string type, string storage, string value)
            : base(name)
        {
            _type = type;
            _storage = storage;
            _value = value;
        }

        public event EventHandler<DataValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// The value in RAPID text form. Setting a CONST, a bool other than TRUE/FALSE or a num
        /// that is no number throws; a changed value raises ValueChanged.
        /// </summary>
        public string StringValue
        {
            get { lock (_lock) return _value; }
            set
            {
                string text = value.Trim();
                double number;
                if (_storage == "CONST")
                    throw new InvalidOperationException("A CONST cannot be changed: " + Name);
                if (_type.ToLowerInvariant() == "bool")
                {
                    text = text.ToUpperInvariant();
                    if (text != "TRUE" && text != "FALSE")
                        throw new ArgumentException("Not a bool: " + value);
                }
                else if (_type.ToLowerInvariant() == "num" && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    throw new ArgumentException("Not a num: " + value);
                lock (_lock)
                {
                    if (_value == text)
                        return;
                    _value = text;
                }
                EventHandler<DataValueChangedEventArgs> handler = ValueChanged;
                if (handler != null)
                    handler(this, new DataValueChangedEventArgs());
            }
        }
    }
}
