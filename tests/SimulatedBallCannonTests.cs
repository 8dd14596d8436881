namespace Robotics.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Robotics.PhysicalModel;
    using Microsoft.Robotics.Simulation.Engine;
    using Microsoft.Robotics.Simulation.Physics;
    using Xunit;
    using Tasks = System.Threading.Tasks;

    /// <summary>Helpers for the simulation services' tests: temp manifests, waiting on the engine.</summary>
    internal static class SimAssist
    {
        /// <summary>Copies a part's manifest and (edited) config into a fresh folder; returns the manifest.</summary>
        public static string Setup(string part, string name, Action<XElement> edit)
        {
            string manifest = Write(File.ReadAllText(Path.Combine(HostSession.Root, part, name + ".manifest.xml")), name);
            XElement config = XElement.Load(Path.Combine(HostSession.Root, part, name + ".config.xml"));
            if (edit != null)
                edit(config);
            config.Save(Path.Combine(Path.GetDirectoryName(manifest), name + ".config.xml"));
            return manifest;
        }

        public static string Write(string manifestXml, string name = "Test")
        {
            string dir = Path.Combine(Path.GetTempPath(), "sim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name + ".manifest.xml"), manifestXml);
            return Path.Combine(dir, name + ".manifest.xml");
        }

        public static bool Until(Func<bool> condition, int ms = 5000)
        {
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
            {
                if (condition())
                    return true;
            }

            return condition();
        }

        public static HashSet<VisualEntity> Before()
        {
            return new HashSet<VisualEntity>(SimulationEngine.Entities);
        }

        /// <summary>The first entity inserted since the snapshot whose name starts so.</summary>
        public static VisualEntity New(HashSet<VisualEntity> before, string prefix)
        {
            VisualEntity found = null;
            Until(() => (found = SimulationEngine.Entities.FirstOrDefault(e => !before.Contains(e) && e.State.Name != null && e.State.Name.StartsWith(prefix))) != null);
            Assert.True(found != null, "no new entity " + prefix);
            return found;
        }

        public static PhysicsJoint Joint(VisualEntity from, VisualEntity to)
        {
            return SimulationEngine.PhysicsEngine.Joints.FirstOrDefault(j => j.State.Connectors[0].Entity == from && j.State.Connectors[1].Entity == to);
        }

        public static Quaternion About(Vector3 axis, double radians)
        {
            float s = (float)Math.Sin(radians / 2);
            return new Quaternion(axis.X * s, axis.Y * s, axis.Z * s, (float)Math.Cos(radians / 2));
        }

        public static bool Near(Quaternion e, Quaternion a)
        {
            return Math.Abs(e.X - a.X) + Math.Abs(e.Y - a.Y) + Math.Abs(e.Z - a.Z) + Math.Abs(e.W - a.W) < 1e-4;
        }

        public static void Near(float x, float y, float z, Vector3 a)
        {
            Assert.True(Math.Abs(x - a.X) + Math.Abs(y - a.Y) + Math.Abs(z - a.Z) < 1e-4, "expected (" + x + " " + y + " " + z + ") got " + a);
        }
    }

    /// <summary>The simulated ball cannon, /SimulatedBallCannon, as the host starts it.</summary>
    public class SimulatedBallCannonTests
    {
        private const string S = "/SimulatedBallCannon ";

        private static string Setup(Action<XElement> edit = null)
        {
            return SimAssist.Setup("005_MicrosoftRobotics", "SimulatedBallCannon", edit);
        }

        private static string Config(string manifest)
        {
            return Path.Combine(Path.GetDirectoryName(manifest), "SimulatedBallCannon.config.xml");
        }

        /// <summary>Base, turret and cannon of the service's new cannon.</summary>
        /// <summary>The config's value of the member, once it is the expected one (the save follows the reply).</summary>
        private static float Saved(string manifest, string member, float expected)
        {
            float value = float.NaN;
            SimAssist.Until(delegate
            {
                try { value = (float)XElement.Load(Config(manifest)).Element(member); }
                catch (System.Xml.XmlException) { }
                return value == expected;
            }, 2000);
            return value;
        }

        private static SingleShapeEntity[] Parts(HashSet<VisualEntity> before)
        {
            return SimAssist.New(before, "BallCannon").Children.Cast<SingleShapeEntity>().ToArray();
        }

        private static BallEntity Fire(HostSession host, HashSet<VisualEntity> before)
        {
            Assert.StartsWith("<", host.Run(S + "Fire"));
            BallEntity ball = (BallEntity)SimAssist.New(before, "CannonBall:");
            Assert.True(SimAssist.Until(() => ball.PhysicsEntity != null && ball.PhysicsEntity.AppliedForces.Length > 0), "no force applied");
            return ball;
        }

        /// <summary>A manifest with no config file and MyCannon... in the partner list; returns the state file.</summary>
        private static string NoConfig(string entity, out string manifest)
        {
            manifest = SimAssist.Write("<Manifest><Service contract=\"http://schemas.dravevio.com/robotics/acpm/simulatedballcannon.html\">"
                + "<Partner name=\"StateService\" service=\"state.xml\" /><Partner name=\"Entity\" service=\"" + entity + "\" /></Service></Manifest>");
            return Path.Combine(Path.GetDirectoryName(manifest), "state.xml");
        }

        [Fact]
        public void Start_WithConfig_StacksBoxesSizedByBallRadius_JoinsThemAndBaseIsKinematic()
        {
            HashSet<VisualEntity> before = SimAssist.Before();
            using (HostSession host = new HostSession(Setup()))
            {
                SingleShapeEntity[] parts = Parts(before);
                Assert.Equal(new[] { "CannonBase", "CannonTurret", "Cannon" }, parts.Select(p => p.State.Name.TrimEnd('0')));
                float d = 0.2f, y = 0; // ball radius 0.1, position (0 0 -3)
                float[] widths = { 2.52f * d, 1.2f * d, d }, heights = { 0.56f * d, 0.7f * d, 2.1f * d };
                for (int i = 0; i < 3; i++)
                {
                    SimAssist.Near(widths[i], heights[i], widths[i], parts[i].BoxShape.State.Dimensions);
                    SimAssist.Near(0, y + heights[i] / 2, -3, parts[i].State.Pose.Position);
                    Assert.Equal(new Vector4(0.2f, 0.4f, 0.2f, 1), parts[i].BoxShape.State.DiffuseColor);
                    y += heights[i];
                }

                Assert.True(SimAssist.Until(() => SimAssist.Joint(parts[0], parts[1]) != null && SimAssist.Joint(parts[1], parts[2]) != null), "joints not inserted");
                Assert.True(parts[0].PhysicsEntity.IsKinematic);
            }
        }

        [Fact]
        public void Start_WithoutConfig_SavesDefaultsWaits_ThenAdoptsTheNamedEntity()
        {
            string name = "MyCannon" + Guid.NewGuid().ToString("N"), manifest;
            string state = NoConfig(name, out manifest);
            HashSet<VisualEntity> before = SimAssist.Before();
            using (HostSession host = new HostSession(manifest))
            {
                XElement saved = XElement.Load(state);
                Assert.Equal("false", (string)saved.Element("InsertEntity"));
                Assert.Equal(250f, (float)saved.Element("FirePower"));
                Tasks.Task<string> fire = Tasks.Task.Run(() => host.Run(S + "Fire"));
                Assert.False(fire.Wait(500), "replied before any entity: " + (fire.IsCompleted ? fire.Result : null));
                Assert.DoesNotContain(SimulationEngine.Entities, e => !before.Contains(e) && e is BallCannonEntity);

                BallCannonEntity mine = new BallCannonEntity(new Vector3(5, 0, 7), "CellWall.jpg", 0.2f);
                mine.State.Name = name;
                SimulationEngine.GlobalInstancePort.Insert(mine);
                Assert.True(fire.Wait(5000));
                Assert.StartsWith("<", fire.Result);
                Vector3 at = SimAssist.New(before, "CannonBall:").State.Pose.Position;
                Assert.Equal(new[] { 5f, 7f }, new[] { at.X, at.Z });
            }
        }

        [Fact]
        public void Fire_InsertsBallPastMuzzle_PushedByFirePowerAlongBarrel_WithStateBall()
        {
            HashSet<VisualEntity> before = SimAssist.Before();
            using (HostSession host = new HostSession(Setup(c => { c.Element("BallMass").Value = "0.3"; c.Add(new XElement("BallTexture", "ball.jpg")); })))
            {
                Vector3 cannon = Parts(before)[2].State.Pose.Position;
                BallEntity ball = Fire(host, before);
                // One ball diameter plus 1 cm past the muzzle (cannon 0.42 high, ball radius 0.1).
                SimAssist.Near(cannon.X, cannon.Y + 0.21f + 0.2f + 0.01f, cannon.Z, ball.State.Pose.Position);
                Vector3 force = Assert.Single(ball.PhysicsEntity.AppliedForces);
                SimAssist.Near(0, 500, 0, force);
                Assert.Equal(0.3f, ball.SphereShape.State.MassDensity.Mass);
                Assert.Equal(0.1f, ball.SphereShape.State.Radius);
                Assert.Equal("ball.jpg", ball.State.Assets.DefaultTexture);
                Assert.Equal(new Vector4(1, 0, 0, 1), ball.SphereShape.State.DiffuseColor);
            }
        }

        [Fact]
        public void Fire_BallPastLifeRangeIsDeletedAtNextFrame_LifeRangeZeroNever()
        {
            foreach (float range in new[] { 100f, 0f })
            {
                HashSet<VisualEntity> before = SimAssist.Before();
                using (HostSession host = new HostSession(Setup(c => c.Element("BallLifeRange").Value = range.ToString(CultureInfo.InvariantCulture))))
                {
                    BallEntity ball = Fire(host, before);
                    Vector3 start = ball.State.Pose.Position;
                    ball.State.Pose.Position = start + new Vector3(0, 0, 99);
                    Thread.Sleep(300);
                    Assert.Contains(ball, SimulationEngine.Entities);
                    ball.State.Pose.Position = start + new Vector3(0, 0, 101);
                    if (range > 0)
                        Assert.True(SimAssist.Until(() => !SimulationEngine.Entities.Contains(ball), 1000), "ball past its range kept");
                    else
                        Assert.False(SimAssist.Until(() => !SimulationEngine.Entities.Contains(ball), 500), "ball with range 0 deleted");
                }
            }
        }

        [Fact]
        public void SetElevationAndRotationAngle_DriveTheirJoints_AreSavedAndRestoredAtStart()
        {
            string manifest = Setup();
            for (int run = 0; run < 2; run++)
            {
                HashSet<VisualEntity> before = SimAssist.Before();
                using (HostSession host = new HostSession(manifest))
                {
                    SingleShapeEntity[] parts = Parts(before);
                    if (run == 0)
                    {
                        Assert.StartsWith("<", host.Run(S + "SetElevationAngle <SetElevationAngleRequest><ElevationAngle>0.5</ElevationAngle></SetElevationAngleRequest>"));
                        Assert.StartsWith("<", host.Run(S + "SetRotationAngle <SetRotationAngleRequest><RotationAngle>-1.25</RotationAngle></SetRotationAngleRequest>"));
                        Assert.Equal(0.5f, Saved(manifest, "ElevationAngle", 0.5f));
                        Assert.Equal(-1.25f, Saved(manifest, "RotationAngle", -1.25f));
                    }

                    // Elevation turns the cannon on the turret about Y, rotation the turret on the base about X.
                    Assert.True(SimAssist.Until(() =>
                    {
                        PhysicsJoint rotation = SimAssist.Joint(parts[0], parts[1]), elevation = SimAssist.Joint(parts[1], parts[2]);
                        return rotation != null && elevation != null
                            && SimAssist.Near(SimAssist.About(new Vector3(1, 0, 0), -1.25), rotation.AngularDriveOrientation)
                            && SimAssist.Near(SimAssist.About(new Vector3(0, 1, 0), 0.5), elevation.AngularDriveOrientation);
                    }), "joint drives not set, run " + run);
                }
            }
        }

        [Fact]
        public void SetFirePower_NextFireUsesIt_AndItIsSaved()
        {
            HashSet<VisualEntity> before = SimAssist.Before();
            string manifest = Setup();
            using (HostSession host = new HostSession(manifest))
            {
                Assert.StartsWith("<", host.Run(S + "SetFirePower <SetFirePowerRequest><FirePower>123.5</FirePower></SetFirePowerRequest>"));
                Assert.Equal(123.5f, Saved(manifest, "FirePower", 123.5f));
                SimAssist.Near(0, 123.5f, 0, Fire(host, before).PhysicsEntity.AppliedForces[0]);
            }
        }

        [Fact]
        public void Get_RepliesTheStateOfTheConfig()
        {
            string manifest = Setup(c => c.Element("Position").Element("X").Value = "1.5");
            using (HostSession host = new HostSession(manifest))
            {
                XElement state = host.Xml(S + "Get");
                foreach (XElement leaf in XElement.Load(Config(manifest)).Descendants().Where(e => !e.HasElements))
                {
                    XElement got = state;
                    foreach (XElement step in leaf.AncestorsAndSelf().Reverse().Skip(1))
                        got = got.Element(step.Name);
                    double a, b = 0;
                    bool numbers = double.TryParse(got.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out a) && double.TryParse(leaf.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out b);
                    Assert.True(numbers ? a == b : got.Value == leaf.Value, leaf.Name + ": " + got.Value + " for " + leaf.Value);
                }
            }
        }

        [Fact]
        public void FireAndSetFirePower_AfterTheAdoptedEntityIsDeleted_StillReply()
        {
            string name = "MyCannon" + Guid.NewGuid().ToString("N"), manifest;
            NoConfig(name, out manifest);
            using (HostSession host = new HostSession(manifest))
            {
                BallCannonEntity mine = new BallCannonEntity();
                mine.State.Name = name;
                SimulationEngine.GlobalInstancePort.Insert(mine);
                Assert.StartsWith("<", host.Run(S + "Get"));
                SimulationEngine.GlobalInstancePort.Post(new DeleteSimulationEntity(mine));
                Assert.True(SimAssist.Until(() => !SimulationEngine.Entities.Contains(mine)));
                Thread.Sleep(200);
                Tasks.Task<string> fire = Tasks.Task.Run(() => host.Run(S + "Fire"));
                Tasks.Task<string> set = Tasks.Task.Run(() => host.Run(S + "SetFirePower <SetFirePowerRequest><FirePower>9</FirePower></SetFirePowerRequest>"));
                Assert.True(Tasks.Task.WaitAll(new Tasks.Task[] { fire, set }, 3000), "no reply: Fire " + fire.IsCompleted + ", SetFirePower " + set.IsCompleted);
            }
        }
    }
}
