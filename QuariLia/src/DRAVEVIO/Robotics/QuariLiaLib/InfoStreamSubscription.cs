using System;
using System.Diagnostics;
using System.Globalization;

using DRAVEVIO.Robotics.RobAPI.Interop.RobControllerLib;

namespace DRAVEVIO.Robotics.QuariLiaLib
{
    /// <summary>
    /// InfoStreamSubscription class representing a subscription to an InfoStream from the virtual IRC5 controller
    /// </summary>
    internal class InfoStreamSubscription : _IRobObjectEvents
    {

        private JointValuesChangedEventHandler _onChange;

        /// <summary>
        /// Add and remove are synchronized because subscribers may attach from another thread while
        /// the stream is raising events.
        /// </summary>
        public event JointValuesChangedEventHandler OnChangeCB
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _onChange += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _onChange -= value;
            }
        }


        /// <summary>
        /// Representing a parser
        /// </summary>
        private StreamParser _parser = new StreamParser();

        /// <summary>
        /// Representing an array of joint data
        /// </summary>
        private JointData[] _jd = new JointData[6];


        /// <summary>
        /// Cookie returned by AttachEvent; DetachEvent needs the same value to unsubscribe.
        /// </summary>
        public uint cookie;

        // Variables to use for debugging
        private uint _counter = 0;
        /// <summary>
        /// Limits the debug trace to two lines, one for every hundred matching events.
        /// </summary>
        private uint _counterlimit = 0;

        /// <summary>
        /// Array containing the joint positions of the robot
        /// </summary>
        public int[] requestedPositions = {-1,-1,-1,-1,-1,-1};

        private NumberFormatInfo _nfi;        

        /// <summary>
        /// Constructor for an InfoStreamSubscription
        /// </summary>
        public InfoStreamSubscription()
        {
            // A fixed "." decimal separator so joint values parse the same under any culture.
            _nfi = new NumberFormatInfo();
            _nfi.NumberDecimalSeparator = ".";
        }

        /// <summary>
        /// OnChange method invoked on every event from the specified InfoStream
        /// </summary>
        /// <param name="Data">The incoming data from the InfoStream</param>
        public void OnChange(ref RobEventData Data)
        {
            try
            {
                bool fbreak = false;
                int index1 = -1;
                int index2 = -1;
                string data = Data.Data.ToString();
                // Surrounding spaces stop position 1 from also matching 10 or 14.
                string match = " " + requestedPositions[0] + " ";

                // find first start index
                index1 = data.IndexOf(match, StringComparison.Ordinal);

                // If there was a match process the data
                if (index1 > 0)
                {
                    // find last start index
                    string data1 = data.Substring(0, index1);
                    // Moves back to the "[" that opens the tuple holding the first requested
                    // position, so the parser starts on a tuple boundary.
                    index2 = data1.LastIndexOf("[", StringComparison.Ordinal);
                    if (index2 > 0) data = data.Substring(index2);

                    // debug trace
                    if (_counterlimit < 2)
                    {
                        ++_counter;
                        if (_counter >= 100)
                        {
                            System.Diagnostics.Trace.WriteLine(requestedPositions[0] + "-" +
                                requestedPositions[5] + ":" + data);
                            _counter = 0;
                            ++_counterlimit;
                        }
                    }

                    // parse the data 
                    if (data.Length > 1)
                    {
                        Set[] sets = _parser.Parse(data, requestedPositions);
                        int pos = 0;
                        // Walks the requested positions in order and consumes the parsed sets left
                        // to right, so both must be in ascending position order.
                        for (int i = 0; i < requestedPositions.Length; ++i)
                        {
                            if (requestedPositions[i] != -1)
                            {
                                for (int index = pos; index < sets.Length; ++index)
                                {
                                    Set s = sets[index];
                                    JointData jd = new JointData();
                                    bool success = false;
                                    int joint = -1;
                                    success = Int32.TryParse(s.S1, System.Globalization.NumberStyles.Integer, _nfi, out joint);
                                    jd.Joint = joint;

                                    // A set whose position is past the one wanted, or that is not
                                    // a number, means the wanted position is missing; the whole
                                    // event is then dropped.
                                    if (success && jd.Joint <= requestedPositions[i])
                                    {
                                        // Sets with a lower position are skipped until the
                                        // requested one appears.
                                        if (jd.Joint == requestedPositions[i])
                                        {
                                            double joint_value;
                                            if (Double.TryParse(s.S2, System.Globalization.NumberStyles.Float,
                                                _nfi, out joint_value))
                                            {
                                                jd.Value = joint_value;

                                                // store the last values 
                                                _jd[i] = jd;
                                                // start at the next element in the
                                                // array containing the joint information
                                                pos = index + 1;
                                                // On a value that fails to parse, the loop keeps
                                                // going and the slot keeps the previous event's
                                                // value.
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        fbreak = true;
                                        break;
                                    }
                                }
                                if (fbreak)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // Stops at the first unused slot, so later slots keep their old
                                // values.
                                break;
                            }
                        }
                        // return results
                        // Read once, so a handler removed meanwhile cannot leave a null to call.
                        JointValuesChangedEventHandler onChange = _onChange;
                        if (onChange != null && !fbreak) onChange(this, _jd);
                    }
                }
            }
            catch
            {
                // Any parse or index error drops this event only; the subscription stays attached.
                Trace.WriteLine("Exception", "InfoStream Subscriptions");
            }
        }
    }

    /// <summary>
    /// JointValuesChangedEventHandler for catching events
    /// </summary>
    public delegate void JointValuesChangedEventHandler(object sender, JointData[] data);    
}
