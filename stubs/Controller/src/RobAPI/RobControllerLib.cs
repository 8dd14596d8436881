// Plain stand-in for the RobAPI COM interop (not the real interop): the controller helper of a
// virtual controller and the event interface that info stream sinks implement.
namespace DRAVEVIO.Robotics.RobAPI.Interop.RobControllerLib
{
    using System;
    using System.Runtime.InteropServices;

    public enum RobCallType
    {
        RobCallTypeSync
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
    /// An event: Data holds the event's text.
    /// </summary>
    public struct RobEventData
    {
        public object Data;
    }

    public interface _IRobObjectEvents
    {
        void OnChange(ref RobEventData Data);
    }

    public interface IRobUser
    {
        void LogonUser(ref RobInParams rip);
    }

    [Guid("6B1B4C7E-2D0A-4E55-9C3B-5A1E0C6F7D01")]
    public interface RobController
    {
    }

    [Guid("6B1B4C7E-2D0A-4E55-9C3B-5A1E0C6F7D03")]
    public interface RobController3
    {
    }

    internal class RobControllerClass : RobController, RobController3, IRobUser
    {
        /// <summary>
        /// Any user may log on to a virtual controller.
        /// </summary>
        public void LogonUser(ref RobInParams rip)
        {
        }
    }
}
