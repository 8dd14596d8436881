// Plain stand-in for the robot controller SDK (not the real SDK): a connection to one virtual
// controller system (see VirtualSystem.cs).
namespace DRAVEVIO.Robotics.Controllers
{
    using System;

    using DRAVEVIO.Robotics.Controllers.Discovery;
    using DRAVEVIO.Robotics.Controllers.FileSystemDomain;
    using DRAVEVIO.Robotics.Controllers.IOSystemDomain;
    using DRAVEVIO.Robotics.Controllers.MotionDomain;
    using DRAVEVIO.Robotics.Controllers.RapidDomain;

    public enum Availability
    {
        Available
    }

    public enum ControllerState
    {
        MotorsOn
    }

    public enum ControllerOperatingMode
    {
        Auto
    }

    public class UserInfo
    {
        public static readonly UserInfo DefaultUser = new UserInfo();

        private UserInfo()
        {
        }
    }

    /// <summary>
    /// Mastership of the system's RAPID domain until disposed; a second request while it is held
    /// throws.
    /// </summary>
    public class Mastership : IDisposable
    {
        private VirtualSystem _system;

        private Mastership(VirtualSystem system)
        {
            _system = system;
        }

        public static Mastership Request(Rapid rapid)
        {
            rapid.Model.RequestMastership();
            return new Mastership(rapid.Model);
        }

        public void Dispose()
        {
            if (_system != null)
                _system.ReleaseMastership();
            _system = null;
        }
    }

    /// <summary>
    /// A connection to a virtual controller; every domain object reads and writes the system's
    /// shared model. The virtual controller is always in auto mode with motors on.
    /// </summary>
    public class Controller : IDisposable
    {
        private VirtualSystem _system;
        private UserInfo _user;

        public Controller(ControllerInfo info)
        {
            _system = info.Model;
        }

        public UserInfo CurrentUser
        {
            get { return _user; }
        }

        public ControllerOperatingMode OperatingMode
        {
            get { return ControllerOperatingMode.Auto; }
        }

        public ControllerState State
        {
            get { return ControllerState.MotorsOn; }
        }

        public Rapid Rapid
        {
            get { return new Rapid(_system); }
        }

        public FileSystem FileSystem
        {
            get { return new FileSystem(_system); }
        }

        public IOSystem IOSystem
        {
            get { return new IOSystem(_system); }
        }

        public MotionSystem MotionSystem
        {
            get { return new MotionSystem(); }
        }

        public void Logon(UserInfo user)
        {
            _user = user;
        }

        public void Dispose()
        {
            _user = null;
        }
    }
}
