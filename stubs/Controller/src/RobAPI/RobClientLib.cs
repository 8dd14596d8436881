// Plain stand-in for the RobAPI COM interop (not the real interop): the client helper of a
// virtual controller.
namespace DRAVEVIO.Robotics.RobAPI.Interop.RobClientLib
{
    using System.Runtime.InteropServices;
    using System.Threading;

    public interface IRobClient
    {
        void RegisterClient(string userName, string password, string location, out uint cid);
    }

    [Guid("6B1B4C7E-2D0A-4E55-9C3B-5A1E0C6F7D02")]
    public interface RobClient
    {
    }

    internal class RobClientClass : RobClient, IRobClient
    {
        private static int _lastCid;

        /// <summary>
        /// Gives each registration a new client id.
        /// </summary>
        public void RegisterClient(string userName, string password, string location, out uint cid)
        {
            cid = (uint)Interlocked.Increment(ref _lastCid);
        }
    }
}
