// Plain stand-in for the RobAPI COM interop (not the real interop): the info stream of a virtual
// controller. Each DefineMoc gives an axis of ROB_1 a stream id; while the stream is started and
// subscribed, every 100 ms each sink's OnChange gets the text "[<unit> <stream id> <degrees>]..."
// with one tuple per defined id in ascending id order, ended by '\0', from the system's joint
// angles (see VirtualSystem.cs).
namespace DRAVEVIO.Robotics.RobAPI.Interop.RobInfoStreamLib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    using DRAVEVIO.Robotics.Controllers;
    using DRAVEVIO.Robotics.RobAPI.Interop.RobControllerLib;
    using DRAVEVIO.Robotics.RobAPI.Interop.RobHelperFactoryLib;

    public enum RobCallType
    {
        RobCallTypeSync
    }

    public enum RobSubscriptionTypes
    {
        RobSubscriptionContinuous
    }

    public enum RobContainData
    {
        RobContainDataFull
    }

    public struct RobInParams
    {
        public RobCallType callType;
        public uint timeOut;
        public uint cid;
        public uint userDef;
        public object pCallback;
        public uint reserved;
        public IntPtr riid;
    }

    /// <summary>
    /// pSink must implement RobControllerLib._IRobObjectEvents.
    /// </summary>
    public struct RobEventParams
    {
        public uint userDef;
        public uint subscriptionType;
        public uint pollTime;
        public object pSink;
        public RobContainData containData;
        public IntPtr riid;
    }

    public interface IRobSubscribe
    {
        void Subscribe(ref RobInParams rip, ref RobEventParams eventParams, out uint cookie);

        void Unsubscribe(ref RobInParams rip, uint cookie);
    }

    public interface RobInfoStreamHelper
    {
        void AttachEvent(object sink, string eventName, ref Guid iid, out uint cookie);

        void DetachEvent(ref Guid iid, uint cookie);

        void Init(int[] positions, bool retracked);

        void Attach(string url);
    }

    public class RobInfoStreamClass : IRobSubscribe
    {
        private VirtualSystem _system;
        private uint _lastId;
        private uint _lastCookie;
        private SortedDictionary<uint, Definition> _definitions = new SortedDictionary<uint, Definition>();
        private SortedDictionary<uint, _IRobObjectEvents> _sinks = new SortedDictionary<uint, _IRobObjectEvents>();
        private Timer _timer;
        private readonly object _lock = new object();

        /// <summary>
        /// Sets the stream to its defaults (no definitions, no subscribers) and binds it to the
        /// system "/{system id}/INFOSTREAM"; an unknown system throws COMException, as does every
        /// later call on a stream that is not bound.
        /// </summary>
        public void Init(ref RobInParams rip, string url)
        {
            lock (_lock)
            {
                _definitions.Clear();
                _sinks.Clear();
                _lastId = 0;
            }

            _system = Systems.Find(url);
        }

        public void Connect(ref RobInParams rip, uint timeOut)
        {
            CheckBound();
        }

        /// <summary>
        /// Defines axis (0-5) of the unit ROB_1 and gives it the next stream id, from 1 up.
        /// </summary>
        public void DefineMoc(ref RobInParams rip, uint moi, uint moAdd, string mechUnit, uint axis, uint moType, uint moElement, ref uint streamId)
        {
            CheckBound();
            if (!string.Equals(mechUnit, "ROB_1", StringComparison.OrdinalIgnoreCase) || axis >= 6)
                throw new COMException("No axis " + axis + " of " + mechUnit, Systems.E_FAIL);
            lock (_lock)
            {
                streamId = ++_lastId;
                _definitions.Add(streamId, new Definition(mechUnit, (int)axis));
            }
        }

        public void Undefine(ref RobInParams rip, uint streamId)
        {
            CheckBound();
            lock (_lock)
            {
                if (!_definitions.Remove(streamId))
                    throw new COMException("No stream id " + streamId, Systems.E_FAIL);
            }
        }

        public void Subscribe(ref RobInParams rip, ref RobEventParams eventParams, out uint cookie)
        {
            CheckBound();
            _IRobObjectEvents sink = eventParams.pSink as _IRobObjectEvents;
            if (sink == null)
                throw new COMException("The sink has no event interface", Systems.E_NOINTERFACE);
            lock (_lock)
            {
                cookie = ++_lastCookie;
                _sinks.Add(cookie, sink);
            }
        }

        /// <summary>
        /// Removes the sink that the cookie names; an unknown cookie throws.
        /// </summary>
        public void Unsubscribe(ref RobInParams rip, uint cookie)
        {
            CheckBound();
            lock (_lock)
            {
                if (!_sinks.Remove(cookie))
                    throw new COMException("No subscription " + cookie, Systems.E_FAIL);
            }
        }

        /// <summary>
        /// Starts the timer once the stream has definitions and a sink.
        /// </summary>
        public void Start(ref RobInParams rip)
        {
            CheckBound();
            lock (_lock)
            {
                if (_timer == null && _definitions.Count > 0 && _sinks.Count > 0)
                    _timer = new Timer(Tick, null, 100, 100);
            }
        }

        public void Stop(ref RobInParams rip)
        {
            CheckBound();
            lock (_lock)
            {
                if (_timer != null)
                    _timer.Dispose();
                _timer = null;
            }
        }

        private void CheckBound()
        {
            if (_system == null)
                throw new COMException("The info stream is not initialized", Systems.E_FAIL);
        }

        private void Tick(object state)
        {
            double[] angles = _system.GetJointAngles();
            StringBuilder text = new StringBuilder();
            _IRobObjectEvents[] sinks;
            lock (_lock)
            {
                foreach (KeyValuePair<uint, Definition> pair in _definitions)
                {
                    text.AppendFormat(CultureInfo.InvariantCulture, "[{0} {1} {2}]",
                        pair.Value.Unit, pair.Key, angles[pair.Value.Axis]);
                }
                sinks = new List<_IRobObjectEvents>(_sinks.Values).ToArray();
            }
            text.Append('\0');

            RobEventData data = new RobEventData();
            data.Data = text.ToString();
            foreach (_IRobObjectEvents sink in sinks)
            {
                // A failing sink must not end the timer thread (and the process).
                try
                {
                    sink.OnChange(ref data);
                }
                catch
                {
                }
            }
        }

        private class Definition
        {
            public readonly string Unit;
            public readonly int Axis;

            public Definition(string unit, int axis)
            {
                Unit = unit;
                Axis = axis;
            }
        }
    }
}
