// Plain stand-in for the robot controller SDK (not the real SDK): the model of one virtual
// controller system, shared by the SDK stand-in and the RobAPI interop stand-in.
//
// The systems folder is the one named by the environment variable VIRTUAL_SYSTEMS, or else the
// first folder `stubs/Systems` found walking up from this assembly's folder. Each sub-folder is a
// system; its name is the system and controller name.
//
// Jogging: a caller sets the six joint angles (degrees) of a system with
//     VirtualSystem.SetJointAngles(string systemName, double[] degrees)
// e.g. VirtualSystem.SetJointAngles("SystemV140", new double[] { 0, 10, 20, 0, 30, 0 }).
// They start from `joints.txt` in the system folder (six numbers; missing: all zero).
namespace DRAVEVIO.Robotics.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;

    using DRAVEVIO.Robotics.Controllers.IOSystemDomain;
    using DRAVEVIO.Robotics.Controllers.RapidDomain;

    /// <summary>
    /// One model per system folder: RAPID modules and values, execution state, signals and joint
    /// angles. Every controller object of the system works on this same model.
    /// </summary>
    public class VirtualSystem
    {
        private static readonly Dictionary<string, VirtualSystem> _systems = new Dictionary<string, VirtualSystem>();

        private static readonly Regex _moduleLine = new Regex(@"^MODULE\s+(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex _routineStart = new Regex(@"^(LOCAL\s+)?(PROC|FUNC|TRAP)\b", RegexOptions.IgnoreCase);
        private static readonly Regex _routineEnd = new Regex(@"^END(PROC|FUNC|TRAP)\b", RegexOptions.IgnoreCase);
        private static readonly Regex _declaration = new Regex(
            @"^(?:LOCAL\s+|TASK\s+)?(VAR|PERS|CONST)\s+(\w+)\s+(\w+)\s*(?:\{[^}]*\})?\s*(?::=\s*((?:""[^""]*""|[^;""])*))?;",
            RegexOptions.IgnoreCase);
        private static readonly Regex _signal = new Regex(@"-Name\s+""([^""]+)"".*-SignalType\s+""(\w+)""");

        private readonly object _lock = new object();
        private readonly string _name;
        private readonly DirectoryInfo _directory;
        private readonly List<Module> _modules = new List<Module>();
        private readonly List<Signal> _signals = new List<Signal>();
        private readonly double[] _joints = new double[6];
        private ExecutionStatus _status = ExecutionStatus.Stopped;
        private bool _mastershipHeld;

        private VirtualSystem(DirectoryInfo directory)
        {
            _directory = directory;
            _name = directory.Name;
            LoadSignals(Path.Combine(directory.FullName, "SYSPAR", "EIO.cfg"));
            LoadJoints(Path.Combine(directory.FullName, "joints.txt"));
        }

        internal event EventHandler<ExecutionStatusChangedEventArgs> ExecutionStatusChanged;

        public string Name
        {
            get { return _name; }
        }

        internal Guid Id
        {
            get { return IdOf(_name); }
        }

        internal DirectoryInfo Folder
        {
            get { return _directory; }
        }

        internal string Home
        {
            get { return Path.Combine(_directory.FullName, "HOME"); }
        }

        /// <summary>
        /// Sets the six joint angles (degrees) of the named system, as jogging would.
        /// </summary>
        public static void SetJointAngles(string systemName, double[] degrees)
        {
            VirtualSystem system = Get(systemName);
            if (system == null)
                throw new ArgumentException("Unknown system", "systemName");
            lock (system._lock)
            {
                Array.Copy(degrees, system._joints, Math.Min(degrees.Length, system._joints.Length));
            }
        }

        internal double[] GetJointAngles()
        {
            lock (_lock)
            {
                return (double[])_joints.Clone();
            }
        }

        /// <summary>
        /// The VIRTUAL_SYSTEMS folder, or the first `stubs/Systems` above this assembly; null if
        /// there is none.
        /// </summary>
        internal static string SystemsFolder()
        {
            string configured = Environment.GetEnvironmentVariable("VIRTUAL_SYSTEMS");
            if (!string.IsNullOrEmpty(configured))
                return configured;
            string start = Path.GetDirectoryName(typeof(VirtualSystem).Assembly.Location);
            DirectoryInfo dir = new DirectoryInfo(string.IsNullOrEmpty(start) ? AppContext.BaseDirectory : start);
            for (; dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "Systems");
                if (Directory.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Every system of the systems folder, ordered by name.
        /// </summary>
        internal static VirtualSystem[] All()
        {
            string folder = SystemsFolder();
            if (folder == null || !Directory.Exists(folder))
                return new VirtualSystem[0];
            string[] paths = Directory.GetDirectories(folder);
            Array.Sort(paths, StringComparer.Ordinal);
            VirtualSystem[] result = new VirtualSystem[paths.Length];
            for (int i = 0; i < paths.Length; i++)
                result[i] = Of(new DirectoryInfo(paths[i]));
            return result;
        }

        /// <summary>
        /// The system of that name, or null.
        /// </summary>
        public static VirtualSystem Get(string name)
        {
            foreach (VirtualSystem system in All())
            {
                if (system.Name == name)
                    return system;
            }
            return null;
        }

        internal static VirtualSystem Find(Guid id)
        {
            foreach (VirtualSystem system in All())
            {
                if (system.Id == id)
                    return system;
            }
            return null;
        }

        internal static Guid IdOf(string name)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
        }

        private static VirtualSystem Of(DirectoryInfo directory)
        {
            lock (_systems)
            {
                VirtualSystem system;
                if (!_systems.TryGetValue(directory.FullName, out system))
                {
                    system = new VirtualSystem(directory);
                    _systems.Add(directory.FullName, system);
                }
                return system;
            }
        }

        #region RAPID

        internal ExecutionStatus ExecutionStatus
        {
            get { lock (_lock) return _status; }
        }

        internal void SetExecutionStatus(object sender, ExecutionStatus status)
        {
            lock (_lock)
            {
                if (status == ExecutionStatus.Running && _modules.Count == 0)
                    throw new InvalidOperationException("No program is loaded");
                if (_status == status)
                    return;
                _status = status;
            }
            EventHandler<ExecutionStatusChangedEventArgs> handler = ExecutionStatusChanged;
            if (handler != null)
                handler(sender, new ExecutionStatusChangedEventArgs(status));
        }

        internal void RequestMastership()
        {
            lock (_lock)
            {
                if (_mastershipHeld)
                    throw new InvalidOperationException("Mastership is held by another client");
                _mastershipHeld = true;
            }
        }

        internal void ReleaseMastership()
        {
            lock (_lock) _mastershipHeld = false;
        }

        internal Module[] GetModules()
        {
            lock (_lock) return _modules.ToArray();
        }

        internal Module GetModule(string name)
        {
            lock (_lock)
            {
                return _modules.Find(delegate(Module m) { return string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase); });
            }
        }

        /// <summary>
        /// Loads a .pgf (a list of module files, one a line, relative to the .pgf) in place of
        /// every module of the task. The path is relative to HOME.
        /// </summary>
        internal void LoadProgram(string path)
        {
            string file = Path.Combine(Home, path);
            List<Module> modules = new List<Module>();
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim().Length > 0)
                    modules.Add(ParseModule(Path.Combine(Path.GetDirectoryName(file), line.Trim())));
            }
            lock (_lock)
            {
                _modules.Clear();
                _modules.AddRange(modules);
            }
        }

        /// <summary>
        /// Loads a .mod in place of the task's module of the same name. The path is relative to
        /// HOME.
        /// </summary>
        internal void LoadModule(string path)
        {
            Module module = ParseModule(Path.Combine(Home, path));
            lock (_lock)
            {
                int index = _modules.FindIndex(delegate(Module m) { return string.Equals(m.Name, module.Name, StringComparison.OrdinalIgnoreCase); });
                if (index < 0)
                    _modules.Add(module);
                else
                    _modules[index] = module;
            }
        }

        /// <summary>
        /// Reads the module name (MODULE line, else the file name) and the module-level data
        /// declarations, one a line: [LOCAL|TASK] VAR|PERS|CONST type name [{dim}] [:= value];
        /// Data declared inside routines is skipped.
        /// </summary>
        private static Module ParseModule(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            List<RapidData> data = new List<RapidData>();
            bool inRoutine = false;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                Match module = _moduleLine.Match(line);
                if (module.Success)
                    name = module.Groups[1].Value;
                else if (_routineStart.IsMatch(line))
                    inRoutine = true;
                else if (_routineEnd.IsMatch(line))
                    inRoutine = false;
                else if (!inRoutine)
                {
                    Match m = _declaration.Match(line);
                    if (m.Success)
                    {
                        string value = m.Groups[4].Success ? m.Groups[4].Value.Trim() : DefaultValue(m.Groups[2].Value);
                        data.Add(new RapidData(m.Groups[3].Value, m.Groups[2].Value, m.Groups[1].Value.ToUpperInvariant(), value));
                    }
                }
            }
            return new Module(name, data.ToArray());
        }

        private static string DefaultValue(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "num": return "0";
                case "bool": return "FALSE";
                case "string": return "\"\"";
                default: return string.Empty;
            }
        }

        #endregion

        #region IO and joints

        internal Signal[] GetSignals()
        {
            lock (_lock) return _signals.ToArray();
        }

        /// <summary>
        /// Reads `-Name "X" -SignalType "DI"` lines; signals start at 0.
        /// </summary>
        private void LoadSignals(string file)
        {
            if (!File.Exists(file))
                return;
            foreach (string line in File.ReadAllLines(file))
            {
                Match m = _signal.Match(line);
                if (!m.Success)
                    continue;
                string type = m.Groups[2].Value.ToUpperInvariant();
                _signals.Add(type == "DI" || type == "DO"
                    ? new DigitalSignal(m.Groups[1].Value, type)
                    : new Signal(m.Groups[1].Value, type));
            }
        }

        private void LoadJoints(string file)
        {
            if (!File.Exists(file))
                return;
            string[] numbers = File.ReadAllText(file).Split(new char[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < numbers.Length && i < _joints.Length; i++)
                _joints[i] = double.Parse(numbers[i], CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
