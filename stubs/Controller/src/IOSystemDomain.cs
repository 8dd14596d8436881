// Plain stand-in for the robot controller SDK (not the real SDK): the IO system of a virtual
// controller, its signals read from SYSPAR/EIO.cfg (see VirtualSystem.cs).
namespace DRAVEVIO.Robotics.Controllers.IOSystemDomain
{
    using System;

    [Flags]
    public enum IOFilterTypes
    {
        Digital = 1,
        Input = 2,
        Output = 4
    }

    public class SignalState
    {
        private float _value;

        internal SignalState(float value)
        {
            _value = value;
        }

        public float Value
        {
            get { return _value; }
        }
    }

    public class SignalChangedEventArgs : EventArgs
    {
        private SignalState _newSignalState;

        internal SignalChangedEventArgs(SignalState newSignalState)
        {
            _newSignalState = newSignalState;
        }

        public SignalState NewSignalState
        {
            get { return _newSignalState; }
        }
    }

    /// <summary>
    /// One signal of the system; the object lives in the system's model, so handlers stay
    /// attached after the controller that gave it is disposed. A changed value raises Changed.
    /// </summary>
    public class Signal : IDisposable
    {
        private string _name;
        private string _type;
        private float _value;
        private readonly object _lock = new object();

        internal Signal(string name, string type)
        {
            _name = name;
            _type = type;
        }

        public event EventHandler<SignalChangedEventArgs> Changed;

        public string Name
        {
            get { return _name; }
        }

        internal IOFilterTypes Types
        {
            get
            {
                IOFilterTypes types = _type.EndsWith("I") ? IOFilterTypes.Input : IOFilterTypes.Output;
                return _type.StartsWith("D") ? types | IOFilterTypes.Digital : types;
            }
        }

        internal float Value
        {
            get { lock (_lock) return _value; }
            set
            {
                lock (_lock)
                {
                    if (_value == value)
                        return;
                    _value = value;
                }
                EventHandler<SignalChangedEventArgs> handler = Changed;
                if (handler != null)
                    handler(this, new SignalChangedEventArgs(new SignalState(value)));
            }
        }

        public void Dispose()
        {
        }
    }

    public class DigitalSignal : Signal
    {
        internal DigitalSignal(string name, string type)
            : base(name, type)
        {
        }

        public bool IsSet
        {
            get { return Value != 0; }
        }

        public void Set()
        {
            Value = 1;
        }

        public void Reset()
        {
            Value = 0;
        }
    }

    public class SignalCollection
    {
        private Signal[] _signals;

        internal SignalCollection(Signal[] signals)
        {
            _signals = signals;
        }

        public int Count
        {
            get { return _signals.Length; }
        }

        public Signal this[int index]
        {
            get { return _signals[index]; }
        }
    }

    public class IOSystem
    {
        private VirtualSystem _model;

        internal IOSystem(VirtualSystem model)
        {
            _model = model;
        }

        /// <summary>
        /// Null when the system has no signal of that name.
        /// </summary>
        public Signal GetSignal(string name)
        {
            return Array.Find(_model.GetSignals(), delegate(Signal s) { return s.Name == name; });
        }

        /// <summary>
        /// The signals that have every type of the filter.
        /// </summary>
        public SignalCollection GetSignals(IOFilterTypes filter)
        {
            return new SignalCollection(Array.FindAll(_model.GetSignals(), delegate(Signal s) { return (s.Types & filter) == filter; }));
        }
    }
}
