// Plain stand-in for the RobAPI COM interop (not the real interop): the helper factory of a
// virtual controller (see VirtualSystem.cs). There is no COM: the factory makes the stand-in
// class whose interface carries the asked type GUID.
namespace DRAVEVIO.Robotics.RobAPI.Interop.RobHelperFactoryLib
{
    using System;
    using System.Runtime.InteropServices;

    using DRAVEVIO.Robotics.Controllers;
    using DRAVEVIO.Robotics.RobAPI.Interop.RobClientLib;
    using DRAVEVIO.Robotics.RobAPI.Interop.RobControllerLib;

    public enum RobAPIHelperType
    {
        RobController3,
        VCClient,
        RobController,
        RobClient
    }

    public enum RobCallType
    {
        RobCallType_SYNC
    }

    public struct RobInParams
    {
        public RobCallType callType;
        public uint timeOut;
        public uint cid;
        public uint userDef;
    }

    public class RobHelperFactoryClass
    {
        private VirtualSystem _system;

        /// <summary>
        /// Binds the factory to the system "/{system id}"; an unknown system throws COMException.
        /// </summary>
        public void Init(ref RobInParams rip, string url)
        {
            _system = Systems.Find(url);
        }

        /// <summary>
        /// Makes the controller (RobController, RobController3) or client (RobClient) helper of
        /// the factory's system; any other type GUID throws COMException.
        /// </summary>
        public void CreateHelperInstanceAnyway(RobAPIHelperType helperType, string url, ref Guid typeGuid, out object helper)
        {
            if (_system == null)
                throw new COMException("The helper factory is not initialized", Systems.E_FAIL);
            if (typeGuid == typeof(RobController).GUID || typeGuid == typeof(RobController3).GUID)
                helper = new RobControllerClass();
            else if (typeGuid == typeof(RobClient).GUID)
                helper = new RobClientClass();
            else
                throw new COMException("No helper of type " + typeGuid, Systems.E_NOINTERFACE);
        }
    }

    /// <summary>
    /// Finds the virtual system that a RobAPI url ("/{system id}/...") names.
    /// </summary>
    internal static class Systems
    {
        internal const int E_FAIL = unchecked((int)0x80004005);
        internal const int E_NOINTERFACE = unchecked((int)0x80004002);

        internal static VirtualSystem Find(string url)
        {
            string id = (url ?? string.Empty).TrimStart('/').Split('/')[0];
            Guid guid;
            VirtualSystem system = Guid.TryParse(id, out guid) ? VirtualSystem.Find(guid) : null;
            if (system == null)
                throw new COMException("Unknown system: " + url, E_FAIL);
            return system;
        }
    }
}
