/*
 * Connects to a controller through a shared RobHelperFactory, attaches an InfoStreamSubscription
 * to the controller's info stream for one mechanical unit, and parses the stream's bracketed text
 * into Set triples. Init must run in order: CreateFactory sets factory, the controller and client
 * steps only check that helpers can be created, and CreateInfoStreamSubscription attaches the
 * event, fills the requested positions and starts the helper. The _subscription object is shared
 * state: its cookie is written on attach and read again by UnsubscribeInfoStream during
 * Disconnect. StreamParser reads the text with a cursor that Parse resets, and it returns one slot
 * per filter entry.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;

using DRAVEVIO.Robotics.Controllers.Discovery;
using DRAVEVIO.Robotics.Controllers;
using DRAVEVIO.Robotics.RobAPI.Interop.RobControllerLib;
using DRAVEVIO.Robotics.RobAPI.Interop.RobInfoStreamLib;
using DRAVEVIO.Robotics.RobAPI.Interop.RobClientLib;
using RobAPIHelperType = DRAVEVIO.Robotics.RobAPI.Interop.RobHelperFactoryLib.RobAPIHelperType;

namespace DRAVEVIO.Robotics.QuariLiaLib
{
    /// <summary>
    /// JointStream class - enabling reading of joint values from a robot controller
    /// </summary>
    public class InfoStreamHelperJointStream {

        /// <summary>
        /// Set by CreateFactory and cleared by Disconnect. Every helper creation and the later
        /// detach go through it.
        /// </summary>
        private RobHelperFactory factory;
        private string _iFactoryUrl;
        private bool factoryCreated;
        /// <summary>
        /// After the first successful Init, later calls return true without reconnecting. If any
        /// creation step throws, the flag stays false and the next Init repeats every step.
        /// </summary>
        private bool _initialized = false;
        private RobAPIHelperType _helperType;

        /// <summary>
        /// JointValuesChangedEventHandler
        /// </summary>
        public JointValuesChangedEventHandler JointValuesChanged;

        /// <summary>
        /// Discovery method
        /// </summary>
        public static void Discover() {
            NetworkScanner scanner = new NetworkScanner();
            NetworkScannerSearchCriterias type = NetworkScannerSearchCriterias.Virtual;
            System.Collections.IEnumerable controllers = scanner.GetControllers(type);

            // The check runs only in debug builds and only tests for null, so an empty result
            // passes. Discover returns nothing to its caller.
            System.Diagnostics.Debug.Assert(controllers != null, "Controller Not Found", "Is one virtual controller started?");
        }
        /// <summary>
        /// Init method - used for connecting to controller and preparing for InfoStream
        /// </summary>
        /// <param name="controllerGuid">SystemId string</param>
        /// <param name="mechanicalUnit">Mechanical unit string</param>
        /// <returns>True if successfull connection was made otherwise return false</returns>
        public bool Init(string controllerGuid, string mechanicalUnit) {
            
            if (string.IsNullOrEmpty(controllerGuid))
            {
                controllerGuid = "}";
            }
            // A unit name is required because SetRequestedPositions converts the text after its
            // last underscore into the first requested position.
            if (string.IsNullOrEmpty(mechanicalUnit))
            {
                throw new ArgumentException("Arg_MustBeNonNullString, MechanicalTask");
            }

            // The factory must come first because each later step calls it. The subscription comes
            // last because it sets _subscription, which Disconnect needs.
            if (!_initialized) {
                CreateFactory(controllerGuid);
                CreateControllerInstance();
                CreateClientInstance();
                CreateInfoStreamSubscription(mechanicalUnit);
                _initialized = true;
            } 
            return _initialized;
        }
        /// <summary>
        /// Disconnecting from the controller and unsubscribing from InfoStream data
        /// </summary>
        public void Disconnect()
        {
            // UnsubscribeInfoStream uses factory and _subscription, so it runs before factory is
            // cleared, and only once both are set: before Init or a second time it is skipped.
            if (factory != null && _subscription != null)
                UnsubscribeInfoStream();
            if (factory != null) {
                factory = null;
            }
            _initialized = false;
        }
        private void CreateFactory(string controllerGuid)
        {
            // For the same id the factory instance is reused, so an Init after Disconnect gets the
            // same factory back.
            factory = RobHelperFactory.GetRobHelperFactoryInstance(controllerGuid);
            _helperType = RobAPIHelperType.RobController3;
            _iFactoryUrl = "rap://rpcservice.controller3";
            // This flag guards the two Create*Instance steps. Disconnect does not reset it.
            factoryCreated = true;
        }

        private void CreateControllerInstance()
        {
            if (!factoryCreated) return;
            RobController3 tempController;
            // The helper is only tested for null. A null result throws ArgumentException, which
            // aborts Init before _initialized is set. A helper of another type throws
            // InvalidCastException here.
            tempController = (RobController3) factory.CreateHelperInstance(_helperType, _iFactoryUrl);
            if (tempController == null)
            {
                throw new ArgumentException("SystemId, ErrMsg_ObjectFailureRobController");
            }
        }

        private void CreateClientInstance()
        {
            if (!factoryCreated) return;
            RobClient tempClient;
            tempClient = (RobClient) factory.CreateHelperInstance(RobAPIHelperType.VCClient, _iFactoryUrl);
            if (tempClient == null)
            {
                throw new ArgumentException("SystemId, ErrMsg_ObjectFailureRobClient");
            }
        }

        /// <summary>
        /// Replaced on every Init. Its cookie links AttachEvent to the later DetachEvent.
        /// </summary>
        InfoStreamSubscription _subscription;
        private void CreateInfoStreamSubscription(string mechanicalUnit)
        {
            // A new subscription starts with requestedPositions as six -1 entries, so values set
            // by an earlier Init do not carry over.
            _subscription = new InfoStreamSubscription();
            RobAPIHelperType helperType = RobAPIHelperType.VCClient;
                       
            Uri url = new Uri("infoStreamService:ctrl");
           
            RobInfoStreamHelper helper;
            helper = (RobInfoStreamHelper)factory.CreateHelperInstance(helperType, url.ToString());
            System.Guid typeGuid = factory.GetTypeGuid(helperType);
            // The string "OnChange" names the subscription's OnChange method as the event target.
            // The cookie returned here is what UnsubscribeInfoStream passes to DetachEvent.
            helper.AttachEvent(_subscription, "OnChange", ref typeGuid, out _subscription.cookie);
            // number of positions are 6
            _positions = 6;

            // This must run before helper.Init below, which receives the same requestedPositions
            // array.
            SetRequestedPositions(mechanicalUnit);

            helper.Init(_subscription.requestedPositions, false);
            helper.Attach(url.ToString());
        }

        private void SetRequestedPositions(string mechanicalUnit)
        {
            // The unit "ROB_1" gives "1", and "ROB_2" gives "2". Without an underscore,
            // LastIndexOf returns -1, so the whole name is converted, and a non-numeric name
            // throws FormatException.
            _subscription.requestedPositions[0] = Convert.ToInt32(mechanicalUnit.Substring(mechanicalUnit.LastIndexOf("_") + 1));

            // we need to handle the retracked flag here...
            if (string.Compare(mechanicalUnit, "rob_1", true) == 0)
            {
                // The comparison ignores case, so "ROB_1" also takes this branch and the array
                // becomes [1,-1,-1,-1,-1,10]. Any other unit gets 14 in the last slot.
                _subscription.requestedPositions[_subscription.requestedPositions.Length - 1] = 10;
            }
            else
            {
                _subscription.requestedPositions[_subscription.requestedPositions.Length - 1] = 14;
            }

            // debug trace..
            string str = "";
            // For ROB_1 this traces "1,-1,-1,-1,-1,10,", including the trailing comma.
            foreach (int elem in _subscription.requestedPositions)
            {
                str += elem.ToString(CultureInfo.InvariantCulture) + ",";
            }
            Trace.WriteLine("configured InfoStream positions: " + str, mechanicalUnit);
        }

        /// <summary>
        /// Unsubscribting from the the InfoStream data
        /// </summary>
        private void UnsubscribeInfoStream()
        {
            RobInfoStreamHelper helper;

            RobAPIHelperType helperType = RobAPIHelperType.VCClient;
            Uri url = new Uri("infoStreamService:ctrl");

            // A helper is created again with the same type and url used for the attach. If none
            // comes back, the detach is skipped.
            helper = (RobInfoStreamHelper)factory.CreateHelperInstance(helperType, url.ToString());
            if (helper != null)
            {
                System.Guid typeGuid = factory.GetTypeGuid(helperType);
                helper.DetachEvent(ref typeGuid, _subscription.cookie);
            }
        }

        // private channel variables
        private int _positions;

    } // class InfoStreamHelperJointStream

    /// <summary>
    /// Struct for holding a tupple
    /// </summary>
    public struct Set
    {
        /// <summary>
        /// These are the three space-separated fields of one bracketed group, in order. Parse
        /// matches the filter against S1 only.
        /// </summary>
        private string _s0;
        private string _s1;
        private string _s2;

        public string S0
        {
            get
            {
                return _s0;
            }
            set
            {
                _s0 = value;
            }
        }

        public string S1
        {
            get
            {
                return _s1;
            }
            set
            {
                _s1 = value;
            }
        }

        public string S2
        {
            get
            {
                return _s2;
            }
            set
            {
                _s2 = value;
            }
        }

        /// <summary>
        /// The indexer is write-only and maps 0, 1 and 2 to S0, S1 and S2. Any other index throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string this[int index]
        {
            set
            {
                switch (index)
                {
                    case 0:
                        S0 = value;
                        break;
                    case 1:
                        S1 = value;
                        break;
                    case 2:
                        S2 = value;
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }
    }    

    /// <summary>
    /// Parser for parsing tuppels and extracting the results
    /// </summary>
    public class StreamParser
    {

        /* text structure
         * [semanticTag tagContentType tagContent][tagContentType tagContent]
         * [1 UINT 0]
         */

        private Set[] _sets = new Set[6];
        /// <summary>
        /// Index of the last character consumed. It is -1 before the first one, so GetChar and
        /// PeekChar look at _textIndex + 1.
        /// </summary>
        private int _textIndex;
        private string _text;

        /// <summary>
        /// For each of the six slots, ParseSet runs before the filter is checked, so a -1 slot
        /// still consumes one group. A wanted slot skips groups until S1 equals the filter text.
        /// The filter needs at least six entries. Slots that find no match keep their earlier
        /// contents, because _sets is cleared only when parsing throws.
        /// </summary>
        public Set[] Parse(string text, int[] filter)
        {
            _text = text;
            _textIndex = -1;
            try
            {
                for (int i = 0; i < _sets.Length; ++i)
                {
                    string match = filter[i].ToString(CultureInfo.InvariantCulture);
                    while (true)
                    {
                        // next set
                        Set set = ParseSet();

                        // quick fix if set == null 
                        if (set.S1 == null || match.Equals("-1")) {
                            break;
                        }
                        
                        // skipp all the rest, cause we dont request them!
                        if (match.Equals(set.S1))
                        {
                            _sets[i] = set;
                            break;
                        }
                    }
                }                
            }
            catch
            {
                // Parsing error
                ClearSets();
                throw;
            }
            return _sets;
        }

        /// <summary>
        /// The cursor starts on the character before the content. For "[a 1 0.5]", from is 0 and
        /// the cursor stops on 'a' at 1; length 1 then gives Substring(1,1) = "a". Contents cannot
        /// contain a space, and with no closing space or ']' the loop reads past the end and
        /// throws.
        /// </summary>
        private string ParseContent()
        {
            int from = _textIndex;
            while (true)
            {
                char ch = PeekChar();
                if ((ch == ' ') || (ch == ']'))
                {
                    int length = _textIndex - from;
                    return _text.Substring(from + 1, length);
                }
                GetChar();
            }
        }

        /// <summary>
        /// A '\0' as the next character yields a Set with null fields and does not advance the
        /// cursor. Parse treats that as the end of the text. Without a '\0', reading past the end
        /// throws IndexOutOfRangeException.
        /// </summary>
        private Set ParseSet()
        {
            if (PeekChar() == '\0')
            {
                return new Set();
            }

            GuardGetChar('[');
            Set set = new Set();
            set.S0 = ParseContent();
            GuardGetChar(' ');
            set.S1 = ParseContent();
            GuardGetChar(' ');
            set.S2 = ParseContent();
            GuardGetChar(']');
            return set;
        }

        private char GetChar()
        {
            return _text[++_textIndex];
        }

        /// <summary>
        /// A mismatch asserts in debug builds and throws FormatException in all builds. Parse then
        /// clears the sets and rethrows.
        /// </summary>
        private char GuardGetChar(char required)
        {
            char ch = GetChar();
            Debug.Assert(ch == required, "Bad Char");
            if (ch != required) throw new FormatException();
            return ch;
        }

        private char PeekChar()
        {
            return _text[_textIndex + 1];
        }

        /// <summary>
        /// Each of the six slots gets a default Set with null fields.
        /// </summary>
        private void ClearSets()
        {
            for (int i = 0; i < _sets.Length; ++i)
            {
                _sets[i] = new Set();
            }
        }
    }
} // namespace DRAVEVIO.Robotics.QuariLiaLib
