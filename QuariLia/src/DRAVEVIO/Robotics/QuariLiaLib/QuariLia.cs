#define TRACE

using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using DRAVEVIO.Robotics.RobAPI.Interop.RobHelperFactoryLib;
using DRAVEVIO.Robotics.RobAPI.Interop.RobInfoStreamLib;
using DRAVEVIO.Robotics.RobAPI.Interop.RobControllerLib;
using DRAVEVIO.Robotics.RobAPI.Interop.RobClientLib;
using InfoStream = DRAVEVIO.Robotics.RobAPI.Interop.RobInfoStreamLib;
using Controller = DRAVEVIO.Robotics.RobAPI.Interop.RobControllerLib;

namespace DRAVEVIO.Robotics.QuariLiaLib
{
    /// <summary>
    /// Wraps one RobAPI info stream for a single mechanical unit; call Init once, then Disconnect
    /// to stop the stream and free the pinned interface id.
    /// </summary>
    public class JointStream
    {
        // Controller guid.
        private string m_ControllerGuid;
        private RobInfoStreamClass m_JointStream = new RobInfoStreamClass();
        private InfoStream.RobInParams m_rip;
        private uint m_pStreamId;
        private InfoStreamSubscription m_InfoStreamCallback = new InfoStreamSubscription();
        private uint m_cid;
        /// <summary>
        /// Stream ids for axes 1-6; -1 marks an axis that was never defined, so Disconnect skips
        /// it.
        /// </summary>
        private int[] index = { -1, -1, -1, -1, -1, -1 };

        // used for synchronizing initialization and disconnection
        private static object m_initLock = new object();
        /// <summary>
        /// Static, so the lock is shared by every instance, not only this one.
        /// </summary>
        private static object m_disconnectLock = new object();

        // used for freeing up pinned controller signals.
        private ArrayList handles = new ArrayList();

        /// <summary>
        /// Same object as m_JointStream, cast to its subscribe interface.
        /// </summary>
        private InfoStream.IRobSubscribe m_IRobSubscribe;

        //Robot Api objects.
        private RobController m_RobController;
        private IRobUser m_IRobUser;
        private RobClient m_RobClient;

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public JointStream()
        {
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~JointStream()
        {
            // Disconnect runs here on the finalizer thread, so it must tolerate a stream that was
            // never subscribed or was already torn down.
            Trace.WriteLine("JointStream destructor.");
            // make sure all resources are freed up when this
            // object is garbage collected.
            Disconnect();
        }

        /// <summary>
        /// Initializes the subscription.
        /// </summary>
        /// <param name="systemId">The system id. (Example: IRB 1400 system guid)</param>
        /// <param name="mechanicalUnit">The mechanical unit. (Difinition "ROB_1")</param>
        public void Init(string systemId, string mechanicalUnit)
        {
            //Initialize RobInParams to default values for Robot Controller connection.

            uint moi = 0;//"Unit 1" = Robot IRB 1400
            // Fixed signal addressing passed to DefineMoc for every axis; only the axis number
            // changes per call.
            uint moAdd = 9876;//Address to signal
            uint moType = 2;//Type of signal, "RobotPositionData[7] i32 [deg]"
            uint moElement = 1;//(Joint axis)
            uint moReserved = 0;//Reserved, set to zero
            string mMechUnit = "/" + systemId + "/INFOSTREAM";
            // Must run before m_rip is built, because it fills m_cid, which every stream call
            // carries.
            Connect(systemId, "Default User", "robotics");

            // create RobInParams structure for the current parameter(DefineIrm).
            m_rip = new InfoStream.RobInParams();
            m_rip.callType = InfoStream.RobCallType.RobCallTypeSync;
            // Timeout for each synchronous stream call, the same value the controller connection
            // uses.
            m_rip.timeOut = 10000;
            m_rip.cid = this.m_cid;
            m_rip.userDef = 0;
            m_rip.pCallback = null;
            m_rip.reserved = 0;
            m_rip.riid = IntPtr.Zero;

            // A failed Init is traced and rethrown, so no step runs on an uninitialized stream.
            try
            {
                //Set InfoStream to default values (mechanical unit) for Robot Controller.
                m_JointStream.Init(ref m_rip, mMechUnit);
            }
            catch (COMException err)
            {
                Trace.WriteLine("JointStream message: " + err.Message);
                Trace.WriteLine("Failed to initialize JointStream.");
                throw;
            }

            // Stop before defining signals; the finally block below restarts the stream once the
            // subscription is in place.
            lock (m_initLock)
            {
                // A failure to stop is traced and ignored, so defining continues.
                try
                {
                    //Stop the InfoStream.
                    m_JointStream.Stop(ref m_rip);
                    Trace.WriteLine("JointStream stopped.");
                }
                catch (COMException err)
                {
                    Trace.WriteLine("JointStream message: " + err.Message);
                    Trace.WriteLine("Failed to stop JointStream.");
                }

                // check for environment specification
                if (mechanicalUnit.StartsWith("ROB_",
                    StringComparison.CurrentCultureIgnoreCase))
                {
                    // If one axis fails, Init throws; the later axes keep index -1 and are
                    // skipped when undefining.
                    try
                    {
                        //Define the signal.
                        for (uint axisnr = 0; axisnr < 6; axisnr++)
                        {
                            // DefineMoc writes the new stream id into m_pStreamId, so it is copied
                            // out before the next axis overwrites it.
                            m_JointStream.DefineMoc(ref m_rip, moi, moAdd, mechanicalUnit, axisnr, moType, moElement, ref this.m_pStreamId);
                            index[axisnr] = (int)this.m_pStreamId;
                        }
                        Trace.WriteLine("Axis 1-6 for " + mechanicalUnit +
                            " found on positions: " + index[0] + "-" + index[5]);
                    }
                    catch (COMException err)
                    {
                        Trace.WriteLine("JointStream message: " + err.Message);
                        Trace.WriteLine("Failed to initialize JointStream axis 1-6 for " + mechanicalUnit + ".");
                        throw;
                    }
                }
                else
                {
                    // No axes are defined here, but the connect and subscribe steps below still
                    // run.
                    Trace.WriteLine("JointStream: Provided name for mechanical unit needs to start with 'ROB_' instead of: " +
                        mechanicalUnit);
                    Trace.WriteLine("Failed to connect to JointStream axis.");
                }

                // This Connect has no catch, so a COMException here leaves Init with the stream
                // stopped.
                Trace.WriteLine("Trying to connect JointStream.");
                //Connect the Infostream to the robot controller.
                m_JointStream.Connect(ref m_rip, 1000);

                //Get hold of the IRobSubscribe interface.
                m_IRobSubscribe = (InfoStream.IRobSubscribe)m_JointStream;

                InfoStream.RobEventParams eventParams = new InfoStream.RobEventParams();
                eventParams.userDef = 1000;
                // Continuous subscription with pollTime 0, so callbacks are driven by the stream
                // rather than by polling.
                eventParams.subscriptionType = (uint)InfoStream.RobSubscriptionTypes.RobSubscriptionContinuous;
                eventParams.pollTime = 0;

                //Setup and assign the callback function.
                eventParams.pSink = m_InfoStreamCallback;

                //Specify callback containing full data (otherwayse set to RobContainOnChange, not working).
                eventParams.containData = InfoStream.RobContainData.RobContainDataFull;

                //Set signals event interface to subscribe to ("IID_IRobObjectEvents": IID of signal event interface).
                Guid iid = typeof(Controller._IRobObjectEvents).GUID;
                // The interface id is pinned so its address stays valid for the native side; the
                // handle is kept so Disconnect can free it.
                GCHandle eventSink = GCHandle.Alloc(iid, GCHandleType.Pinned);
                eventParams.riid = eventSink.AddrOfPinnedObject();
                handles.Add(eventSink);

                //Initialize the requested position values for RobSubscribeMulti.
                index.CopyTo(m_InfoStreamCallback.requestedPositions, 0);

                // A failed subscribe is traced and rethrown once the stream is started again; the
                // cookie stays unset, and Disconnect then only stops it and undefines the axes.
                try
                {
                    //"outSubscrubeMulti": Used to unsubscribe to stream later.
                    Trace.WriteLine("Subscribe to JointStream.");
                    m_IRobSubscribe.Subscribe(ref m_rip, ref eventParams, out m_InfoStreamCallback.cookie);
                }
                catch (COMException err)
                {
                    Trace.WriteLine("JointStream subscription message: " + err.Message);
                    throw;
                }
                finally
                {
                    //Start evaluation of the (notification) task, obs: Stream not full until started.
                    // Even if failed to subscribe.
                    Trace.WriteLine("Start JointStream.");
                    // Runs even when subscribing fails, because the stream was stopped above and
                    // would otherwise stay stopped.
                    m_JointStream.Start(ref m_rip);//Start timer.
                }
            }
        }

        /// <summary>
        /// Connects to the cotroller with the specified controller GUID.
        /// </summary>
        /// <param name="controllerGuid">The controller GUID.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="passWord">The pass word.</param>
        private void Connect(string controllerGuid, string userName, string passWord)
        {
            // remember the guid of the controller we will connect to.
            m_ControllerGuid = controllerGuid;

            //Create the RobControllerLib.RobController helper by first getting the RobHelperFactoryLib.RobHelperFactory.
            Controller.RobInParams rip = new Controller.RobInParams();

            // Controller location path: "/" followed by the guid, so a guid of "abc" gives "/abc".
            string controllerlocation = "/" + m_ControllerGuid;

            RobHelperFactory robHelperFactory = RobHelperFactory.GetRobHelperFactoryInstance(controllerGuid);

            //Create Robot Controller object.
            m_RobController = (RobController)robHelperFactory.CreateHelperInstance(RobAPIHelperType.RobController, controllerlocation);
            // Same COM object as m_RobController, cast to its user interface for logon.
            m_IRobUser = (IRobUser)m_RobController;

            //Create Robot Client object.
            m_RobClient = (RobClient)robHelperFactory.CreateHelperInstance(RobAPIHelperType.RobClient, controllerlocation);
            ((IRobClient)m_RobClient).RegisterClient(userName, passWord, "", out m_cid);

            //Initialize RobParams to default values for Robot Controller connection.
            // Same defaults as the stream parameters in Init, but for the controller interop's own
            // RobInParams type.
            rip.callType = Controller.RobCallType.RobCallTypeSync;
            rip.timeOut = 10000;
            rip.cid = this.m_cid;
            rip.userDef = 0;
            rip.pCallback = null;
            rip.reserved = 0;
            rip.riid = IntPtr.Zero;

            //Logon as default user on controller.
            m_IRobUser.LogonUser(ref rip);
        }

        /// <summary>
        /// Raised when the joint angles change.
        /// </summary>
        public event JointValuesChangedEventHandler JointValuesChanged
        {
            // Handlers are stored on the callback object itself, so they stay attached across Init
            // and Disconnect.
            add
            {
                m_InfoStreamCallback.OnChangeCB += value;
            }
            remove
            {
                m_InfoStreamCallback.OnChangeCB -= value;
            }
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            Trace.WriteLine("In jointStream disconnect.");
            // Static lock, so disconnects from all instances, including finalizers, run one at a
            // time.
            lock (m_disconnectLock)
            {
                // A COM error, such as from a lost connection, is traced; the pinned handles are
                // freed in any case, and a Disconnect on the finalizer thread does not throw.
                try
                {
                    // With neither a cookie nor a defined axis, Subscribe and DefineMoc never
                    // succeeded; then only the pinned handles are freed.
                    if ((m_InfoStreamCallback.cookie > 0 || index[0] != -1) &&
                        m_JointStream != null)
                    {
                        //Stop the InfoStream.
                        m_JointStream.Stop(ref m_rip);

                        // Undefining stops at the first failing axis, and the later axes stay
                        // defined.
                        try
                        {
                            // Cancels the subscription with its cookie, so the sink is called no
                            // more.
                            if (m_InfoStreamCallback.cookie > 0)
                                m_IRobSubscribe.Unsubscribe(ref m_rip, m_InfoStreamCallback.cookie);

                            //Undefine signal.
                            for (int i = 0; i < 6; i++)
                            {
                                int pStreamID = index[i];
                                if (pStreamID != -1)
                                    m_JointStream.Undefine(ref m_rip, (uint)pStreamID);
                            }
                        }
                        catch (COMException err)
                        {
                            Trace.WriteLine("JointStream message: " + err.Message);
                            Trace.WriteLine("Failed to undefine.");
                        }
                        finally
                        {
                            // Restarts the stream even when undefining failed, undoing the Stop
                            // above.
                            m_JointStream.Start(ref m_rip);//Start evaluation of the (notification) task.
                        }

                        // Nulling the stream makes a second Disconnect, such as the one from the
                        // finalizer, skip this block.
                        m_IRobSubscribe = null;
                        m_JointStream = null;
                    }
                }
                catch (COMException err)
                {
                    Trace.WriteLine("JointStream message: " + err.Message);
                    Trace.WriteLine("Failed to stop JointStream.");
                }
                finally
                {
                    // free up pinned signals from controller
                    foreach (GCHandle gcHandle in handles)
                        gcHandle.Free();
                    // Cleared so that a repeated Disconnect does not free the same handle twice.
                    handles.Clear();
                }
            }
        }
    }
}
