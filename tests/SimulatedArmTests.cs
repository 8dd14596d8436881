/*
 * Tests for the /SimulatedABB6Arm service, which the host starts after /quarilia. Each test makes
 * a SystemV140 virtual system, writes the arm's config (edited if asked) and a manifest into a new
 * folder through SimAssist.Setup, and starts a host on it. The test takes a snapshot of the
 * engine's entities before the host starts, so SimAssist.New can find the arm the service inserts
 * by comparing with that snapshot. Link meshes and positions are checked against
 * Robot.Configurations. Joint drives are checked as quaternions through SimAssist.Drives, after
 * the arm's Connect binds the joint stream to the system.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Controllers;
using Microsoft.Dss.Hosting;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Engine;
using Xunit;
using Tasks = System.Threading.Tasks;

namespace Robotics.Tests;

// The simulated arm, /SimulatedABB6Arm, as the host starts it (after /quarilia).
public class SimulatedArmTests
{
    /// <summary>
    /// Connect is a format string, and {0} is replaced by the system name. The mechanical unit is
    /// always ROB_1.
    /// </summary>
    const string A = "/SimulatedABB6Arm ", Connect = A + "Connect <ConnectRequest><SystemName>{0}</SystemName><MechanicalUnit>ROB_1</MechanicalUnit></ConnectRequest>";
    /// <summary>
    /// These are angles in degrees, in axis order from joint 1 to joint 6. Follows converts them to
    /// radians.
    /// </summary>
    static readonly double[] Degrees = { 10, -20, 30.5, -40, 50, -60 };

    static string Setup(Action<XElement> edit = null, string manifest = null)
    {
        // The virtual system must exist, and VIRTUAL_SYSTEMS must be set, before the host that
        // reads it starts. The method returns the path of the new manifest.
        Systems.Make("SystemV140");
        return SimAssist.Setup("SimulatedABB6Arm/SimulatedABB6Arm", edit, manifest);
    }

    // Whether joint n (link n-1 to n) drives its angle about link n's RotAxis, literally.
    static bool Follows(VisualEntity arm, double[] degrees)
    {
        // Children 0 to 6 are the links, so joint n joins child n-1 to child n. The unit vector
        // passed to Drives is the axis enum turned into (1 0 0), (0 1 0) or (0 0 1).
        var links = arm.Children;
        return Enumerable.Range(1, 6).All(n =>
        {
            RotationAxis a = Robot.Configurations[0, n].RotAxis; // IRB140
            // The angle is converted to radians. For example, 30.5 degrees becomes about 0.5323
            // rad.
            return SimAssist.Drives(SimAssist.Joint(links[n - 1], links[n]), a == RotationAxis.XAxis ? 1 : 0, a == RotationAxis.YAxis ? 1 : 0, a == RotationAxis.ZAxis ? 1 : 0, degrees[n - 1] * Math.PI / 180);
        });
    }

    // The new arm, checked to have its model's seven link meshes at position (x 0 0) + their transforms.
    static VisualEntity Arm(System.Collections.Generic.HashSet<VisualEntity> before, RobotModel model = RobotModel.IRB140, float x = 0)
    {
        // The arm is the first new entity whose name starts with the arm prefix. It is polled for
        // up to five seconds.
        VisualEntity arm = SimAssist.New(before, "ABB6Arm: ");
        // The mesh children are taken in child order, which must match the row order of the
        // model's link table.
        MeshEntity[] links = arm.Children.OfType<MeshEntity>().ToArray();
        Assert.Equal(7, links.Length);
        for (int i = 0; i < 7; i++)
        {
            LinkConfiguration c = Robot.Configurations[(int)model, i];
            Assert.Equal(c.FileName, links[i].State.Assets.Mesh);
            // Each link must sit at the arm's x offset plus its table transform. Y and Z come from
            // the table alone, because the arm's position is (x 0 0).
            SimAssist.Near(x + c.Transform.X, c.Transform.Y, c.Transform.Z, links[i].State.Pose.Position);
        }

        return arm;
    }

    [Fact]
    public void Start_WithConfig_InsertsArmWithItsModelsLinksAndSixJoints()
    {
        var before = SimAssist.Now();
        // The config edit moves the arm to X = 2, so each link must appear 2 further along x than
        // its transform.
        using var host = new HostSession(Setup(c => c.Element("Position").Element("X").Value = "2"));
        VisualEntity arm = Arm(before, RobotModel.IRB140, 2);
        // The name is the prefix followed by a braced 36-character GUID in lowercase hex with
        // hyphens.
        Assert.Matches(@"^ABB6Arm: \{[0-9a-f-]{36}\}$", arm.State.Name);
        // With all angles zero, each drive must be the identity quaternion (0 0 0 1), because sin
        // 0 = 0 and cos 0 = 1.
        Assert.True(Sim.Within(() => Follows(arm, new double[6])), "joints not inserted");
        Assert.Equal(new[] { "J1", "J2", "J3", "J4", "J5", "J6" }, Enumerable.Range(1, 6).Select(n => SimAssist.Joint(arm.Children[n - 1], arm.Children[n]).State.Name));
    }

    [Fact]
    public void Start_CableOnlyOnIrb6620_UnknownOrEmptyModelGivesIrb6620()
    {
        // Each case gives the model name and the SimulateCable value written into the config. Only
        // the first case is expected to get a cable entity. The unknown and empty names are
        // checked against that same model's link table.
        foreach (string[] c in new[] { new[] { "IRB6620", "true" }, new[] { "IRB140", "true" }, new[] { "Bogus", "false" }, new[] { "", "false" } })
        {
            var before = SimAssist.Now();
            HostSession host = null;
            // Record.Exception catches a failed start so the message can name the model. If the
            // start fails, host stays null.
            Exception error = Record.Exception(() => host = new HostSession(Setup(x => { x.Element("RobotModel").Value = c[0]; x.Add(new XElement("SimulateCable", c[1])); })));
            if (error != null)
                new DssHost(delegate { }).DropAll(); // what did start
            Assert.True(error == null, $"model '{c[0]}': {error}");
            using (host)
                Assert.Equal(c[0] == "IRB6620", Arm(before, c[0] == "IRB140" ? RobotModel.IRB140 : RobotModel.IRB6620).Children.Any(e => e is ABBCableEntity));
        }
    }

    [Fact]
    public void Start_WithoutConfig_SavesDefaults_Waits_ThenDrivesTheAdoptedEntity()
    {
        // The manifest names a state file that does not exist yet, and an entity name made unique
        // with a GUID. The service is then expected to save its defaults and wait for that entity
        // instead of inserting its own.
        string name = "MyArm" + Guid.NewGuid().ToString("N"), manifest = Setup(null, "<Manifest><Service contract=\"http://schemas.dravevio.com/robotics/acpm/quarilia.html\" />"
            + "<Service contract=\"http://schemas.abb.com/robotics/acpm/simulatedabb6arm.html\"><Partner name=\"StateService\" service=\"new.xml\" /><Partner name=\"Entity\" service=\"" + name + "\" /></Service></Manifest>");
        using var host = new HostSession(manifest);
        // The manifest is m.xml, so replacing that file name gives the path of new.xml in the same
        // folder. The saved defaults must turn off InsertEntity.
        Assert.Equal("false", XElement.Load(manifest.Replace("m.xml", "new.xml")).Element("InsertEntity").Value);
        // Run blocks until the reply comes, so Connect runs on a worker thread. That lets the test
        // see that no reply comes while the named entity is missing.
        var connect = Tasks.Task.Run(() => host.Run(string.Format(Connect, "SystemV140")));
        Assert.False(connect.Wait(500), "replied before adopting");
        var mine = new ABB6ArmEntity(new Vector3(), RobotModel.IRB140, false);
        mine.State.Name = name;
        // Inserting an entity with the partner's name is what lets the waiting Connect complete.
        SimulationEngine.GlobalInstancePort.Insert(mine);
        // The reply must come within five seconds of the insert, and it must be XML.
        Assert.True(connect.Wait(5000) && connect.Result.StartsWith("<"));
        VirtualSystem.SetJointAngles("SystemV140", Degrees);
        Assert.True(Sim.Within(() => Follows(mine, Degrees)), "adopted arm not driven");
    }

    [Fact]
    public void Connect_SystemV140RepliesOk_AnUnknownSystemsFaultIsPassedOn()
    {
        using var host = new HostSession(Setup());
        // On success the arm's reply is the default update response, and /quarilia then reports
        // the connected system.
        Assert.StartsWith("<DefaultUpdateResponseType", host.Run(string.Format(Connect, "SystemV140")));
        Assert.Equal("SystemV140", host.Xml("/quarilia Get").Element("SystemName").Value);
        string fault = host.Run(string.Format(Connect, "NoSuchSystem"));
        Assert.StartsWith("Fault:", fault);
        // The arm's fault text must equal the one /quarilia gives for the same request, which
        // shows it is passed on unchanged.
        Assert.Equal(host.Run("/quarilia Connect <ConnectRequest><SystemName>NoSuchSystem</SystemName></ConnectRequest>"), fault);
    }

    [Fact]
    public void AfterConnect_TheSystemsJointAnglesDriveTheArmsJointsAboutTheirAxes()
    {
        var before = SimAssist.Now();
        using var host = new HostSession(Setup());
        VisualEntity arm = SimAssist.New(before, "ABB6Arm: ");
        // The angles are set before Connect, so the first values the stream reads are already
        // these.
        VirtualSystem.SetJointAngles("SystemV140", Degrees);
        Assert.StartsWith("<", host.Run(string.Format(Connect, "SystemV140")));
        Assert.True(Sim.Within(() => Follows(arm, Degrees)), "joint drives not set");
    }

    [Fact]
    public void Get_RepliesTheConfigsState_Replace_ReplacesIt()
    {
        using var host = new HostSession(Setup(c => c.Element("Position").Element("Z").Value = "1.5"));
        XElement state = host.Xml(A + "Get");
        // InsertEntity is true in the shipped config. Z is 1.5 only because of the edit above.
        Assert.Equal(new[] { "true", "IRB140", "1.5" }, new[] { state.Element("InsertEntity").Value, state.Element("RobotModel").Value, state.Element("Position").Element("Z").Value });
        const string Other = "<SimulatedABB6ArmState><InsertEntity>false</InsertEntity><Position><X>4</X><Y>0</Y><Z>0</Z></Position><RobotModel>IRB6620</RobotModel><SimulateCable>true</SimulateCable></SimulatedABB6ArmState>";
        Assert.StartsWith("<", host.Run(A + "Replace " + Other));
        // Comparing the two ToString results checks every member and its order, with whitespace
        // made the same on both sides.
        Assert.Equal(XElement.Parse(Other).ToString(), host.Xml(A + "Get").ToString());
    }

    [Fact]
    public void Drop_DropsTheJointStream_WhichStops()
    {
        var before = SimAssist.Now();
        using var host = new HostSession(Setup());
        VisualEntity arm = SimAssist.New(before, "ABB6Arm: ");
        VirtualSystem.SetJointAngles("SystemV140", Degrees);
        Assert.StartsWith("<", host.Run(string.Format(Connect, "SystemV140")));
        Assert.True(Sim.Within(() => Follows(arm, Degrees)));
        Assert.StartsWith("<", host.Run(A + "DsspDefaultDrop"));
        // After the arm is dropped, /quarilia replies with "Error:", which shows the joint stream
        // went down with it.
        Assert.True(Sim.Within(() => host.Run("/quarilia Get").StartsWith("Error:")), "joint stream not dropped");
        VirtualSystem.SetJointAngles("SystemV140", new double[] { 9, 9, 9, 9, 9, 9 });
        Thread.Sleep(500);
        // After 500 ms the arm must still hold the old angles and not the new 9 degrees on every
        // axis.
        Assert.True(Follows(arm, Degrees), "the arm still follows the stream");
    }
}
