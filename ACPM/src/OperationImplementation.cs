using DRAVEVIO.Robotics.Controllers;

namespace DRAVEVIO.Robotics.ACPM
{
    /// <summary>
    /// Base class for service operation implementation.
    /// </summary>
    public abstract class OperationImplementation
    {
        private ControllerService _service;
        private Controller _eventController;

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
            // default session is reused. A failed logon disposes the connection it was made on.
            try
            {
                if (controller.CurrentUser != UserInfo.DefaultUser)
                    controller.Logon(UserInfo.DefaultUser);
            }
            catch
            {
                controller.Dispose();
                throw;
            }
            return controller;
        }

        /// <summary>
        /// The connection that event handlers are attached through. It is opened once and kept for
        /// the life of the service, since a disposed connection raises no more events.
        /// </summary>
        protected Controller GetEventController()
        {
            if (_eventController == null)
                _eventController = GetController();
            return _eventController;
        }

        protected ControllerService Service
        {
            get { return _service; }
        }
    }
}
