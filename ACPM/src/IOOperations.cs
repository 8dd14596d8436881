/*
 * Gives a service access to the controller's digital IO signals. It can list input or output
 * signal names, read a signal by name, and set or reset one. Each of these calls opens a
 * controller through GetController and disposes it when the call ends. Subscribe instead takes
 * signals through GetEventController and attaches OnSignalChanged to them. Each change is then
 * turned into a DigitalSignalValue and passed to Service.Notify. Subscribed signals are tracked by
 * name, so GetActiveSubscriptions can report one key per signal.
 */
using DRAVEVIO.Robotics.ACPM;
using System;
using System.Collections.Generic;
using DRAVEVIO.Robotics.Controllers.IOSystemDomain;
using W3C.Soap;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;

namespace DRAVEVIO.Robotics.ACPM
{
    public class IOOperations : OperationImplementation
    {
        /// <summary>
        /// Joined with a signal name by QueryTypeBuilder.CreateKey to build the keys that
        /// GetActiveSubscriptions reports.
        /// </summary>
        public static readonly string SubscriptionPrefix = "IO";

        /// <summary>
        /// Signals whose Changed event already carries OnSignalChanged, holding at most one entry
        /// per name; entries are only added, by Subscribe(DigitalSignal).
        /// </summary>
        private List<DigitalSignal> _activeSubscriptions = new List<DigitalSignal>();

        public IOOperations(ControllerService service) : base(service) { }

        /// <summary>
        /// Lazily yields one key per subscribed signal, in the order the signals were subscribed.
        /// </summary>
        public IEnumerable<string> GetActiveSubscriptions()
        {
            foreach (DigitalSignal signal in _activeSubscriptions)
                yield return IOOperations.CreateSubscriptionKey(signal.Name);
        }

        public string[] GetDigitalOutputSignals() 
        {
            return GetSignals(IOFilterTypes.Digital | IOFilterTypes.Output);
        }

        public string[] GetDigitalInputSignals() 
        {
            return GetSignals(IOFilterTypes.Digital | IOFilterTypes.Input);
        }

        /// <summary>
        /// An unknown name throws ArgumentException from GetDigitalSignal; the signal is disposed
        /// once IsSet has been read.
        /// </summary>
        public bool GetDigitalSignalValue(string name) 
        {
            using (DigitalSignal signal = this.GetDigitalSignal(name))
                return signal.IsSet;
        }

        public void SetDigitalSignalValue(string name, bool value) 
        {
            using (DigitalSignal signal = this.GetDigitalSignal(name))
            {
                // True calls Set and false calls Reset, so the output ends in the requested state
                // whatever it was before.
                if (value) signal.Set();
                else signal.Reset();
            }
        }

        /// <summary>
        /// Already-subscribed names are skipped, so repeated names or calls attach the handler only
        /// once. A missing name throws partway through, and names earlier in the array stay
        /// subscribed.
        /// </summary>
        public void Subscribe(string[] signals) 
        {
            foreach (string name in signals)
            {
                // Taken through the connection kept for events, so its handler keeps firing.
                DigitalSignal signal = (DigitalSignal)GetEventController().IOSystem.GetSignal(name);
                if (signal == null) throw new ArgumentException("Digital signal is missing", name);

                if (!HasActiveSubscription(signal))
                    this.Subscribe(signal);
            }
        }

        internal static string CreateSubscriptionKey(string name)
        {
            return QueryTypeBuilder.CreateKey(SubscriptionPrefix, name);
        }

        private bool HasActiveSubscription(DigitalSignal signal)
        {
            // Matches on Name rather than on the object, so a fresh lookup of an
            // already-subscribed signal still counts as subscribed.
            return _activeSubscriptions.Exists(
                delegate(DigitalSignal toCheck)
                {
                    return toCheck.Name == signal.Name;
                });
        }

        private void Subscribe(DigitalSignal signal)
        {
            // The handler is attached before the signal is recorded, and the list keeps a
            // reference to the signal object.
            signal.Changed += new EventHandler<SignalChangedEventArgs>(OnSignalChanged);
            _activeSubscriptions.Add(signal);
        }

        /// <summary>
        /// With throwIfMissing false, an unknown name returns null.
        /// </summary>
        private DigitalSignal GetDigitalSignal(string name, bool throwIfMissing)
        {
            // The controller is disposed on leaving this block, after the signal has been fetched.
            using (var controller = GetController())
            {
                var signal = (DigitalSignal)controller.IOSystem.GetSignal(name);
                if (signal == null && throwIfMissing) throw new ArgumentException("Digital signal is missing", name);
                return signal;
            }
        }

        /// <summary>
        /// An unknown name throws ArgumentException, since the getter and setter use the result.
        /// </summary>
        private DigitalSignal GetDigitalSignal(string name)
        {
            return this.GetDigitalSignal(name, true);
        }

        private string[] GetSignals(IOFilterTypes filter)
        {
            using (var controller = GetController())
            {
                // The filter combines Digital with Input or Output; the names are copied into an
                // array of the same size, so an empty collection gives an empty array.
                SignalCollection signals = controller.IOSystem.GetSignals(filter);
                string[] result = new string[signals.Count];
                for (int index = 0; index < result.Length; index++) result[index] = signals[index].Name;
                return result;
            }
        }

        private void OnSignalChanged(object sender, SignalChangedEventArgs e)
        {
            DigitalSignal signal = (DigitalSignal)sender;
            // Any nonzero new state counts as set, so 1 gives true and 0 gives false.
            bool isSet = !(e.NewSignalState.Value == 0);

            DigitalSignalValue state = new DigitalSignalValue(isSet, signal.Name);

            Service.Notify(state);
        }
    }
}
