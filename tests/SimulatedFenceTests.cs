/*
 * Starts a host with the simulated environment and the fence service, then checks the fence the
 * service inserts or adopts, its contact notifications and colour flash, and its Get reply. Each
 * test builds its own manifest. CopyPart copies the packaged manifest, plus a config with
 * RotationY changed to 0.5, and Host pairs that manifest with the environment's manifest. Fence
 * waits until a fence in the engine has a physics entity, so any step that touches PhysicsEntity
 * or the meshes must come after it. Contact raises a notification directly on that physics entity
 * rather than through a collision.
 */
namespace Robotics.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.ServiceModel.Dssp;
    using Microsoft.Robotics.PhysicalModel;
    using Microsoft.Robotics.Simulation.Engine;
    using Microsoft.Robotics.Simulation.Physics;
    using Xunit;

    /// <summary>The simulated fence, /simulatedfence, as the host starts it (its environment's state kept in a temp folder).</summary>
    public class SimulatedFenceTests
    {
        private const string Contract = "http://schemas.dravevio.com/robotics/acpm/simulatedfence.html";

        /// <summary>The part's manifest and config, turned by 0.5 rad, copied to a new folder.</summary>
        private static string CopyPart()
        {
            string from = Path.Combine(HostSession.Root, "SimulatedFence");
            // The folder is wherever Sim.Manifest places the fence manifest, so the config is
            // written next to the copied manifest.
            string to = Path.GetDirectoryName(Sim.Manifest(Contract, null));
            File.Copy(Path.Combine(from, "SimulatedFence.manifest.xml"), Path.Combine(to, "SimulatedFence.manifest.xml"));
            // Replace only matches the exact text <RotationY>0<; if the packaged config writes the
            // value any other way, the copy keeps its rotation and the orientation check fails.
            File.WriteAllText(Path.Combine(to, "SimulatedFence.config.xml"),
                File.ReadAllText(Path.Combine(from, "SimulatedFence.config.xml")).Replace("<RotationY>0<", "<RotationY>0.5<"));
            return Path.Combine(to, "SimulatedFence.manifest.xml");
        }

        private static HostSession Host(string manifest)
        {
            return new HostSession(Sim.Manifest(SimulatedEnvironmentTests.Contract, null), manifest);
        }

        private static FenceEntity Fence()
        {
            Sim.Until(() => SimulationEngine.Entities.OfType<FenceEntity>().Any(f => f.PhysicsEntity != null), "the fence");
            return SimulationEngine.Entities.OfType<FenceEntity>().Single();
        }

        private static string Colour(FenceEntity fence)
        {
            // Only the first mesh's first material is read; the string form lets the tests compare
            // colours before and after a flash by equality.
            ColorValue c = fence.Meshes[0].RenderingMaterials[0].DiffuseColor;
            return string.Format(CultureInfo.InvariantCulture, "({0} {1} {2} {3})", c.R, c.G, c.B, c.A);
        }

        private static void Contact(FenceEntity fence, ContactNotificationStage stage)
        {
            fence.PhysicsEntity.RaiseContact(new EntityContactNotification { Stage = stage });
        }

        private static void Frames(int count)
        {
            // The target is fixed from the frame count at call time, so at frame 100 with count 2
            // it waits for frame 102.
            long end = SimulationEngine.FrameCount + count;
            Sim.Until(() => SimulationEngine.FrameCount >= end, "frames");
        }

        [Fact]
        public void Start_WithConfig_InsertsFenceAsStateSays()
        {
            using (Host(CopyPart()))
            {
                FenceEntity fence = Fence();
                Assert.Matches("^Fence[0-9]+$", fence.State.Name);
                Assert.Equal("(4 1 0.1)", fence.BoxShape.State.Dimensions.ToString());
                Assert.True(fence.BoxShape.State.EnableContactNotifications);
                Assert.Equal("(0 0.5 2)", fence.State.Pose.Position.ToString());
                Quaternion q = fence.State.Pose.Orientation;
                // A turn of 0.5 rad about Y gives (0, sin 0.25, 0, cos 0.25), about 0.2474 and
                // 0.9689; four decimals keep the check clear of float rounding.
                Assert.Equal("0 0.2474 0 0.9689", string.Format(CultureInfo.InvariantCulture, "{0:0.####} {1:0.####} {2:0.####} {3:0.####}", q.X, q.Y, q.Z, q.W));
                Assert.Equal("(0.8 0.8 0.8 1)", Colour(fence));
                Frames(2);
                Assert.True(fence.PhysicsEntity.IsKinematic);
            }
        }

        [Fact]
        public void Start_NoConfig_SavesDefaultsThenAdoptsNamedFence()
        {
            // The Partner element names the entity MyFence; with no config, the state saved on
            // start is expected to have InsertEntity false.
            string manifest = Sim.Manifest(Contract, null, "<Partner name=\"Entity\" service=\"MyFence\" />");
            using (HostSession host = Host(manifest))
            {
                Assert.Equal("false", (string)XElement.Load(Sim.StateFile(manifest)).Element("InsertEntity"));
                // Get runs on a worker task because it should block, so the 300 ms wait must time
                // out while no fence named MyFence exists.
                System.Threading.Tasks.Task<string> get = System.Threading.Tasks.Task.Run(() => host.Run("/simulatedfence Get"));
                Assert.False(get.Wait(300), "answered before it had a fence");
                FenceEntity fence = new FenceEntity(new Pose(new Vector3(1, 0, 1)), true);
                fence.State.Name = "MyFence";
                // Inserting the named fence through the engine's port, with up to 5 s for the
                // default response, is what should release the pending Get.
                Assert.IsType<DefaultInsertResponseType>(Dispatcher.Receive(SimulationEngine.GlobalInstancePort.Insert(fence), TimeSpan.FromSeconds(5)));
                Assert.True(get.Wait(5000), "no reply after the fence was inserted");
                Assert.Equal("false", (string)XElement.Parse(get.Result).Element("InsertEntity"));
                // The adopted fence takes the service's contract, and the next check confirms the
                // service added no fence of its own.
                Assert.Equal(Contract, fence.ServiceContract);
                Assert.Equal(new VisualEntity[] { fence }, SimulationEngine.Entities.OfType<FenceEntity>());
            }
        }

        [Fact]
        public void SustainedContact_NotifiesEverySubscriberAndFlashesBack()
        {
            using (HostSession host = Host(CopyPart()))
            {
                FenceEntity fence = Fence();
                // Two subscriptions are made, so one contact must yield two notifications, which
                // are read in turn.
                host.Xml("/simulatedfence Subscribe");
                host.Xml("/simulatedfence Subscribe");
                string before = Colour(fence);
                Contact(fence, ContactNotificationStage.Sustained);
                Assert.Equal("Notification ContactNotification: <Contact />", host.Next());
                Assert.Equal("Notification ContactNotification: <Contact />", host.Next());
                Sim.Until(() => !Colour(fence).Equals(before), "the flash");
                // A contact during the flash flashes again, back to the fence's own colour.
                Contact(fence, ContactNotificationStage.Sustained);
                Sim.Until(() => Colour(fence).Equals(before), "the colour back");
            }
        }

        [Fact]
        public void ContactInOtherStages_NeitherNotifiesNorFlashes()
        {
            using (HostSession host = Host(CopyPart()))
            {
                FenceEntity fence = Fence();
                host.Xml("/simulatedfence Subscribe");
                string before = Colour(fence);
                Contact(fence, ContactNotificationStage.Started);
                Contact(fence, ContactNotificationStage.Finished);
                long end = SimulationEngine.FrameCount + 5;
                // The assert runs inside the predicate, so the colour is checked on every poll
                // until more than five frames pass, catching a flash that ends before the wait
                // does.
                Sim.Until(() => { Assert.Equal(before, Colour(fence)); return SimulationEngine.FrameCount > end; }, "frames");
                // A null here means neither the Started nor the Finished contact queued a
                // notification.
                Assert.Null(host.Next(200));
            }
        }

        [Fact]
        public void Get_RepliesState()
        {
            string manifest = CopyPart();
            using (HostSession host = Host(manifest))
            {
                Fence();
                XElement state = host.Xml("/simulatedfence Get");
                // Every top-level element of the copied config, the changed RotationY included,
                // must appear with identical XML in the reply; extra reply elements are not
                // checked.
                foreach (XElement item in XElement.Load(Path.Combine(Path.GetDirectoryName(manifest), "SimulatedFence.config.xml")).Elements())
                    Assert.Equal(item.ToString(), state.Element(item.Name).ToString());
            }
        }
    }
}
