using DRAVEVIO.Robotics.Controllers;

namespace DRAVEVIO.Robotics.ACPM
{
    /// <summary>
    /// Base class for service operation implementation.
    /// </summary>
    public abstract class OperationImplementation
    {
        private ControllerService _service;

        protected OperationImplementation(ControllerService service)
        {
            _service = service;
        }

        /// <summary>
        /// Every call creates a new controller connection that the caller must dispose.
        /// </summary>
        protected Controller GetController()
        {
            Controller controller = _service.CreateController();
            // Logs on as the default user only when another user is current, so an existing
            // default session is reused.
            if (controller.CurrentUser != UserInfo.DefaultUser)
                controller.Logon(UserInfo.DefaultUser);
            return controller;
        }

        protected ControllerService Service
        {
            get { return _service; }
        }
    }
}
