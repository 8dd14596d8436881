// Plain stand-in for the robot controller SDK (not the real SDK): discovery of the virtual
// controllers, the sub-folders of the systems folder (see VirtualSystem.cs).
namespace DRAVEVIO.Robotics.Controllers.Discovery
{
    using System;
    using System.IO;
    using System.Net;

    public enum NetworkScannerSearchCriterias
    {
        Virtual
    }

    public class NetworkScanner
    {
        public ControllerInfo[] GetControllers()
        {
            return GetControllers(NetworkScannerSearchCriterias.Virtual);
        }

        /// <summary>
        /// Every controller found is virtual.
        /// </summary>
        public ControllerInfo[] GetControllers(NetworkScannerSearchCriterias criteria)
        {
            VirtualSystem[] systems = VirtualSystem.All();
            ControllerInfo[] result = new ControllerInfo[systems.Length];
            for (int i = 0; i < systems.Length; i++)
                result[i] = new ControllerInfo(systems[i]);
            return result;
        }
    }

    /// <summary>
    /// A virtual controller: named after its folder, its id derived from the name, at 127.0.0.1.
    /// </summary>
    public class ControllerInfo
    {
        private VirtualSystem _system;

        internal ControllerInfo(VirtualSystem system)
        {
            _system = system;
        }

        internal VirtualSystem Model
        {
            get { return _system; }
        }

        public string Name
        {
            get { return _system.Name; }
        }

        public string SystemName
        {
            get { return _system.Name; }
        }

        public Guid SystemId
        {
            get { return _system.Id; }
        }

        public IPAddress IPAddress
        {
            get { return IPAddress.Loopback; }
        }

        public DirectoryInfo BaseDirectory
        {
            get { return _system.Folder; }
        }

        public Version Version
        {
            get { return new Version(1, 0, 0, 0); }
        }

        public Availability Availability
        {
            get { return Availability.Available; }
        }
    }
}
