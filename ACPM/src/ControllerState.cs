using System.ComponentModel;
using Microsoft.Dss.Core.Attributes;

namespace DRAVEVIO.Robotics.ACPM
{
    /// <summary>
    /// Current state of the Controller 
    /// </summary>
    [Description("The state of the DRAVEVIO robot controller system.")]
    [DataContract]
    public class ControllerState
    {
        #region Public
        /// <summary>
        /// Placeholder shown before system details are known; RapidOperations also uses it for no
        /// loaded program.
        /// </summary>
        public const string Unknown = "Unknown";
        public const string UnknownVersion = "0.0.0.0";
        /// <summary>
        /// One shared empty array, reused as the default by several fields.
        /// </summary>
        public static readonly string[] EmptyStrings = new string[0];
        #endregion


        /// <summary>
        /// Unlike the file lists, the subscription and signal arrays default to null.
        /// </summary>
        private string[] _activeSubscriptions;
        private string[] _digitalOutputSignals;
        private string[] _digitalInputSignals;
        private string[] _loadedModules = EmptyStrings;
        private string[] _modules = EmptyStrings;
        private string[] _programs = EmptyStrings;
        private string _loadedProgram;
        private string _systemName = Unknown;
        private string _version = UnknownVersion;
        private string _path;
        private bool _connected;
        private bool _rapidTaskRunning;

        /// <summary>
        /// Lists signal names of all active RAPID variable and digital signal subscriptions.
        /// </summary>
        [Description("Lists signal names of all active RAPID variable and digital signal subscriptions.")]
        [DataMember]
        [Browsable(false)]
        public string[] ActiveSubscriptions
        {
            get { return _activeSubscriptions; }
            set { _activeSubscriptions = value; }
        }

        /// <summary>
        /// Indicates whether or not the DRAVEVIO Controller service is running.
        /// </summary>
        [Browsable(false)]
        [Description("Status indicating when the DRAVEVIO Controller service is running.")]
        [DataMember]
        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        /// <summary>
        /// Lists names of all digital input signals in the DRAVEVIO robot controller system.
        /// </summary>
        [Browsable(false)]
        [Description("Lists names of all digital input signals in the DRAVEVIO robot controller system.")]
        [DataMember]
        public string[] DigitalInputSignals
        {
            get { return _digitalInputSignals; }
            set { _digitalInputSignals = value; }
        }
        /// <summary>
        /// Lists names of all digital output signals in the DRAVEVIO robot controller system.
        /// </summary>
        [Browsable(false)]
        [Description("Lists names of all digital output signals in the DRAVEVIO robot controller system.")]
        [DataMember]
        public string[] DigitalOutputSignals
        {
            get { return _digitalOutputSignals; }
            set { _digitalOutputSignals = value; }
        }

        /// <summary>
        /// Lists names of RAPID modules loaded in the DRAVEVIO robot controller system.
        /// </summary>
        [Browsable(false)]
        [Description("Lists names of RAPID modules loaded in the DRAVEVIO robot controller system.")]
        [DataMember]
        public string[] LoadedModules
        {
            get { return _loadedModules; }
            set { _loadedModules = value; }
        }

        /// <summary>
        /// Name of the currently loaded RAPID program in the DRAVEVIO robot controller system.
        /// </summary>
        [Browsable(false)]
        [Description("Name of the currently loaded RAPID program in the DRAVEVIO robot controller system.")]
        [DataMember]
        public string LoadedProgram
        {
            get { return _loadedProgram; }
            set { _loadedProgram = value; }
        }

        /// <summary>
        /// Lists available RAPID modules in the Path\HOME\Rapid folder.
        /// </summary>
        [Browsable(false)]
        [Description("Lists available RAPID modules in the Path\\HOME\\Rapid folder.")]
        [DataMember]
        public string[] Modules
        {
            get { return _modules; }
            set { _modules = value; }
        }

        /// <summary>
        ///Path is the location in the file system where the DRAVEVIO robot controller system is running (Virtual IRC5 feature).
        /// </summary>
        [DataMember]
        [Browsable(false)]
        [Description("Path is the location in the file system where the DRAVEVIO robot controller system is running (Virtual IRC5 feature).")]
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// Lists available RAPID programs in the Path\HOME\Rapid folder.
        /// </summary>
        [Browsable(false)]
        [Description("Lists available RAPID programs in the Path\\HOME\\Rapid folder.")]
        [DataMember]
        public string[] Programs
        {
            get { return _programs; }
            set { _programs = value; }
        }

        /// <summary>
        /// Status indicates when the loaded RAPID task is running or not.
        /// </summary>
        [DataMember]
        [Browsable(false)]
        [Description("Status indicates when the loaded RAPID task is running.")]
        public bool RapidTaskRunning
        {
            get { return _rapidTaskRunning; }
            set { _rapidTaskRunning = value; }
        }

        /// <summary>
        /// Name of the currently running system in the DRAVEVIO robot controller.
        /// </summary>
        [Description("Name of the currently running system in the DRAVEVIO robot controller.")]
        [DataMember]
        public string SystemName
        {
            get { return _systemName; }
            set { _systemName = value; }
        }

        /// <summary>
        /// Version information from the DRAVEVIO robot controller system.
        /// </summary>
        [DataMember]
        [Browsable(false)]
        [Description("Version information of the DRAVEVIO robot controller system.")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
    }
}
