namespace Robotics.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using DRAVEVIO.Robotics.Controllers;
    using Microsoft.Dss.Hosting;
    using Microsoft.Robotics.PhysicalModel;
    using Microsoft.Robotics.Simulation.Engine;
    using Microsoft.Robotics.Simulation.Physics;
    using Xunit;
    using Tasks = System.Threading.Tasks;

    /// <summary>The simulated arm, /SimulatedABB6Arm, as the host starts it (after /quarilia).</summary>
    public class SimulatedArmTests
    {
        private const string A = "/SimulatedABB6Arm ";
        private const string Connect = A + "Connect <ConnectRequest><SystemName>{0}</SystemName><MechanicalUnit>ROB_1</MechanicalUnit></ConnectRequest>";
        private static readonly double[] Degrees = { 10, -20, 30.5, -40, 50, -60 };

        private static string Setup(Action<XElement> edit = null)
        {
            Systems.Make("SystemV140");
            return SimAssist.Setup("004_MicrosoftRobotics", "SimulatedABB6Arm", edit);
        }

        /// <summary>J1..J6 of the arm: joint n from link n-1 to link n (null until inserted).</summary>
        private static PhysicsJoint[] Joints(VisualEntity arm)
        {
            List<VisualEntity> links = arm.Children;
            return Enumerable.Range(1, 6).Select(n => SimAssist.Joint(links[n - 1], links[n])).ToArray();
        }

        /// <summary>Whether each joint's drive is its angle about its link's RotAxis, taken literally.</summary>
        private static bool Follows(VisualEntity arm, RobotModel model, double[] degrees)
        {
            PhysicsJoint[] joints = Joints(arm);
            return Enumerable.Range(1, 6).All(n =>
            {
                RotationAxis a = Robot.Configurations[(int)model, n].RotAxis;
                Vector3 axis = new Vector3(a == RotationAxis.XAxis ? 1 : 0, a == RotationAxis.YAxis ? 1 : 0, a == RotationAxis.ZAxis ? 1 : 0);
                return joints[n - 1] != null && SimAssist.Near(SimAssist.About(axis, degrees[n - 1] * Math.PI / 180), joints[n - 1].AngularDriveOrientation);
            });
        }

        private static void AssertLinks(VisualEntity arm, RobotModel model, float x)
        {
            MeshEntity[] links = arm.Children.OfType<MeshEntity>().ToArray();
            Assert.Equal(7, links.Length);
            for (int i = 0; i < 7; i++)
            {
                LinkConfiguration c = Robot.Configurations[(int)model, i];
                Assert.Equal(c.FileName, links[i].State.Assets.Mesh);
                SimAssist.Near(x + c.Transform.X, c.Transform.Y, c.Transform.Z, links[i].State.Pose.Position);
            }
        }

        [Fact]
        public void Start_WithConfig_InsertsArmWithItsModelsLinksAndSixJoints()
        {
            HashSet<VisualEntity> before = SimAssist.Before();
            using (new HostSession(Setup(c => c.Element("Position").Element("X").Value = "2")))
            {
                VisualEntity arm = SimAssist.New(before, "ABB6Arm: ");
                Assert.Matches(@"^ABB6Arm: \{[0-9a-f-]{36}\}$", arm.State.Name);
                AssertLinks(arm, RobotModel.IRB140, 2);
                Assert.True(SimAssist.Until(() => Joints(arm).All(j => j != null)), "joints not inserted");
                Assert.Equal(new[] { "J1", "J2", "J3", "J4", "J5", "J6" }, Joints(arm).Select(j => j.State.Name));
            }
        }

        [Fact]
        public void Start_CableOnlyOnIrb6620_UnknownOrEmptyModelGivesIrb6620()
        {
            foreach (string[] c in new[] { new[] { "IRB6620", "true" }, new[] { "IRB140", "true" }, new[] { "Bogus", "false" }, new[] { "", "false" }, new[] { "3", "false" } })
            {
                HashSet<VisualEntity> before = SimAssist.Before();
                HostSession host = null;
                Exception error = Record.Exception(() => host = new HostSession(Setup(x => { x.Element("RobotModel").Value = c[0]; x.Add(new XElement("SimulateCable", c[1])); })));
                if (error != null)
                    new DssHost(delegate { }).DropAll();
                Assert.True(error == null, "model '" + c[0] + "': " + error);
                using (host)
                {
                    VisualEntity arm = SimAssist.New(before, "ABB6Arm: ");
                    AssertLinks(arm, c[0] == "IRB140" ? RobotModel.IRB140 : RobotModel.IRB6620, 0);
                    Assert.Equal(c[0] == "IRB6620", arm.Children.Any(e => e is ABBCableEntity));
                }
            }
        }

        [Fact]
        public void Start_WithoutConfig_SavesDefaultsWaits_ThenDrivesTheAdoptedEntity()
        {
            Systems.Make("SystemV140");
            string name = "MyArm" + Guid.NewGuid().ToString("N");
            string manifest = SimAssist.Write("<Manifest><Service contract=\"http://schemas.dravevio.com/robotics/acpm/quarilia.html\" />"
                + "<Service contract=\"http://schemas.abb.com/robotics/acpm/simulatedabb6arm.html\"><Partner name=\"StateService\" service=\"state.xml\" />"
                + "<Partner name=\"Entity\" service=\"" + name + "\" /></Service></Manifest>");
            using (HostSession host = new HostSession(manifest))
            {
                Assert.Equal("false", (string)XElement.Load(Path.Combine(Path.GetDirectoryName(manifest), "state.xml")).Element("InsertEntity"));
                Tasks.Task<string> connect = Tasks.Task.Run(() => host.Run(string.Format(Connect, "SystemV140")));
                Assert.False(connect.Wait(500), "replied before any entity");
                ABB6ArmEntity mine = new ABB6ArmEntity(new Vector3(), RobotModel.IRB140, false);
                mine.State.Name = name;
                SimulationEngine.GlobalInstancePort.Insert(mine);
                Assert.True(connect.Wait(5000));
                Assert.StartsWith("<", connect.Result);
                VirtualSystem.SetJointAngles("SystemV140", Degrees);
                Assert.True(SimAssist.Until(() => Follows(mine, RobotModel.IRB140, Degrees)), "adopted arm not driven");
            }
        }

        [Fact]
        public void Connect_SystemV140RepliesOk_AnUnknownSystemsFaultIsPassedOn()
        {
            using (HostSession host = new HostSession(Setup()))
            {
                Assert.StartsWith("<DefaultUpdateResponseType", host.Run(string.Format(Connect, "SystemV140")));
                Assert.Equal("SystemV140", (string)host.Xml("/quarilia Get").Element("SystemName"));
                string fault = host.Run(string.Format(Connect, "NoSuchSystem"));
                Assert.StartsWith("Fault:", fault);
                Assert.Equal(host.Run("/quarilia Connect <ConnectRequest><SystemName>NoSuchSystem</SystemName></ConnectRequest>"), fault);
            }
        }

        [Fact]
        public void AfterConnect_TheSystemsJointAnglesDriveTheArmsJointsAboutTheirAxes()
        {
            HashSet<VisualEntity> before = SimAssist.Before();
            using (HostSession host = new HostSession(Setup()))
            {
                VisualEntity arm = SimAssist.New(before, "ABB6Arm: ");
                VirtualSystem.SetJointAngles("SystemV140", Degrees);
                Assert.StartsWith("<", host.Run(string.Format(Connect, "SystemV140")));
                Assert.True(SimAssist.Until(() => Follows(arm, RobotModel.IRB140, Degrees)), "joint drives not set");
            }
        }

        [Fact]
        public void Get_RepliesTheConfigsState_Replace_ReplacesIt()
        {
            using (HostSession host = new HostSession(Setup(c => c.Element("Position").Element("Z").Value = "1.5")))
            {
                XElement state = host.Xml(A + "Get");
                Assert.Equal(new[] { "true", "IRB140", "1.5" }, new[] { (string)state.Element("InsertEntity"), (string)state.Element("RobotModel"), (string)state.Element("Position").Element("Z") });
                const string Replaced = "<SimulatedABB6ArmState><InsertEntity>false</InsertEntity><Position><X>4</X><Y>0</Y><Z>0</Z></Position><RobotModel>IRB6620</RobotModel><SimulateCable>true</SimulateCable></SimulatedABB6ArmState>";
                Assert.StartsWith("<", host.Run(A + "Replace " + Replaced));
                Assert.Equal(XElement.Parse(Replaced).ToString(), host.Xml(A + "Get").ToString());
            }
        }

        [Fact]
        public void Drop_DropsTheJointStream_WhichStops()
        {
            HashSet<VisualEntity> before = SimAssist.Before();
            using (HostSession host = new HostSession(Setup()))
            {
                VisualEntity arm = SimAssist.New(before, "ABB6Arm: ");
                VirtualSystem.SetJointAngles("SystemV140", Degrees);
                Assert.StartsWith("<", host.Run(string.Format(Connect, "SystemV140")));
                Assert.True(SimAssist.Until(() => Follows(arm, RobotModel.IRB140, Degrees)));
                Assert.StartsWith("<", host.Run(A + "DsspDefaultDrop"));
                Assert.True(SimAssist.Until(() => host.Run("/quarilia Get").StartsWith("Error:")), "joint stream not dropped");
                VirtualSystem.SetJointAngles("SystemV140", new double[] { 9, 9, 9, 9, 9, 9 });
                Thread.Sleep(500);
                Assert.True(Follows(arm, RobotModel.IRB140, Degrees), "the arm still follows the stream");
            }
        }
    }
}
