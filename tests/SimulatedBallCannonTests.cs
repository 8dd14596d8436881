/*
 * SimAssist holds the helpers shared by the simulation tests, and the ball cannon tests below use
 * them. Setup writes a part's config (edited) and a manifest into a new folder as m.xml. Now takes
 * a snapshot of the engine's entities, and New polls for an entity missing from that snapshot.
 * Joint finds the physics joint between two entities in a given direction. Drives and Near compare
 * quaternions and vectors within a tolerance of 1e-4. The cannon tests start a host, find its
 * base, turret and barrel, fire balls, set angles and fire power, and read back the config the
 * service saves beside the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Xunit;
using Tasks = System.Threading.Tasks;

namespace Robotics.Tests;

// For the simulation tests: a part's config (edited) and a manifest in a new folder; the engine watched.
internal static class SimAssist
{
    public static string Setup(string part, Action<XElement> edit, string manifest)
    {
        // For the part "SimulatedBallCannon/SimulatedBallCannon", the config is read from that
        // path under Root, and the manifest is read from the same path with the manifest suffix.
        string dir = Path.Combine(Path.GetTempPath(), "sim-" + Guid.NewGuid().ToString("N")), from = Path.Combine(HostSession.Root, part);
        XElement config = XElement.Load(from + ".config.xml");
        // A null edit leaves the config as loaded.
        edit?.Invoke(config);
        Directory.CreateDirectory(dir);
        // The config keeps its own file name inside the new folder, next to m.xml.
        config.Save(Path.Combine(dir, Path.GetFileName(from) + ".config.xml"));
        // A null manifest copies the part's own manifest text. Otherwise the given XML is written
        // as it is.
        File.WriteAllText(Path.Combine(dir, "m.xml"), manifest ?? File.ReadAllText(from + ".manifest.xml"));
        return Path.Combine(dir, "m.xml");
    }

    /// <summary>
    /// The set is a copy made now, so entities added later are not in it.
    /// </summary>
    public static HashSet<VisualEntity> Now() => new HashSet<VisualEntity>(SimulationEngine.Entities);

    public static VisualEntity New(HashSet<VisualEntity> before, string prefix)
    {
        VisualEntity e = null;
        // Polling runs for up to five seconds. e is assigned inside the lambda. A null name counts
        // as empty, so it never matches a non-empty prefix. If several entities match, the first
        // in the engine's order is taken.
        Assert.True(Sim.Within(() => (e = SimulationEngine.Entities.FirstOrDefault(x => !before.Contains(x) && (x.State.Name ?? "").StartsWith(prefix))) != null), "no " + prefix);
        return e;
    }

    public static PhysicsJoint Joint(VisualEntity from, VisualEntity to) =>
        SimulationEngine.PhysicsEngine.Joints.FirstOrDefault(j => j.State.Connectors[0].Entity == from && j.State.Connectors[1].Entity == to);

    // Whether the joint is in and drives that angle about that axis.
    public static bool Drives(PhysicsJoint j, float x, float y, float z, double rad)
    {
        // A null joint gets a placeholder quaternion so the code below runs, but the j != null
        // test still returns false for it.
        Quaternion q = j == null ? new Quaternion() : j.AngularDriveOrientation;
        double s = Math.Sin(rad / 2);
        // A rotation of rad about the unit axis (x y z) is (x·s, y·s, z·s, cos(rad/2)) with s =
        // sin(rad/2). For example, 0.5 rad about Y is about (0, 0.2474, 0, 0.9689). Only this sign
        // matches, not its negation. The summed absolute difference must stay under 1e-4.
        return j != null && Math.Abs(q.X - x * s) + Math.Abs(q.Y - y * s) + Math.Abs(q.Z - z * s) + Math.Abs(q.W - Math.Cos(rad / 2)) < 1e-4;
    }

    public static void Near(float x, float y, float z, Vector3 a) =>
        Assert.True(Math.Abs(x - a.X) + Math.Abs(y - a.Y) + Math.Abs(z - a.Z) < 1e-4, $"expected ({x} {y} {z}), got {a}");
}

// The simulated ball cannon, /SimulatedBallCannon, as the host starts it.
public class SimulatedBallCannonTests
{
    /// <summary>
    /// The trailing space separates the service path from the operation name.
    /// </summary>
    const string S = "/SimulatedBallCannon ";

    static string Setup(Action<XElement> edit = null, string manifest = null) => SimAssist.Setup("SimulatedBallCannon/SimulatedBallCannon", edit, manifest);

    // No config; the entity named in the partner list.
    static string Adopting(string entity) => Setup(null, "<Manifest><Service contract=\"http://schemas.dravevio.com/robotics/acpm/simulatedballcannon.html\">"
        + "<Partner name=\"StateService\" service=\"new.xml\" /><Partner name=\"Entity\" service=\"" + entity + "\" /></Service></Manifest>");

    /// <summary>
    /// The file is read from the folder of the manifest. By default it is the config that Setup
    /// wrote there.
    /// </summary>
    static XElement Load(string manifest, string file = "SimulatedBallCannon.config.xml") => XElement.Load(Path.Combine(Path.GetDirectoryName(manifest), file));

    /// <summary>
    /// For example, Set("FirePower", "1") gives the command "/SimulatedBallCannon SetFirePower
    /// &lt;SetFirePowerRequest&gt;&lt;FirePower&gt;1&lt;/FirePower&gt;&lt;/SetFirePowerRequest&gt;".
    /// </summary>
    static string Set(string m, string value) => $"{S}Set{m} <Set{m}Request><{m}>{value}</{m}></Set{m}Request>";

    // The config's member, once it has the value (the save follows the reply).
    static float Saved(string manifest, string member, float value)
    {
        float saved = float.NaN;
        // Polling runs for up to two seconds. A parse error means the file is being rewritten, so
        // it is skipped and the read is tried again.
        Sim.Within(() => { try { saved = (float)Load(manifest).Element(member); } catch (System.Xml.XmlException) { } return saved == value; }, 2000);
        // If the value never matches, the last value read is returned (NaN if no read worked), so
        // the caller's Assert.Equal shows what was saved.
        return saved;
    }

    // Base, turret, barrel.
    static SingleShapeEntity[] Parts(HashSet<VisualEntity> before) => SimAssist.New(before, "BallCannon").Children.Cast<SingleShapeEntity>().ToArray();

    static BallEntity Fire(HostSession host, HashSet<VisualEntity> before)
    {
        Assert.StartsWith("<", host.Run(S + "Fire"));
        // The ball must appear as a new entity named with the CannonBall: prefix.
        BallEntity ball = (BallEntity)SimAssist.New(before, "CannonBall:");
        // The force is checked only once the ball's physics entity exists, which happens some time
        // after it is inserted.
        Assert.True(Sim.Within(() => ball.PhysicsEntity != null && ball.PhysicsEntity.AppliedForces.Length > 0), "no force");
        return ball;
    }

    [Fact]
    public void Start_WithConfig_StacksBoxesSizedByBallRadius_JoinsThem_BaseKinematic()
    {
        var before = SimAssist.Now();
        using var host = new HostSession(Setup());
        SingleShapeEntity[] p = Parts(before);
        float d = 0.2f, y = 0; // ball radius 0.1, position (0 0 -3)
        // With d = 0.2, the base is 0.504 wide and 0.112 high, the turret 0.24 by 0.14, and the
        // barrel 0.2 by 0.42. The boxes have square footprints, so width is used for both X and Z.
        float[] widths = { 2.52f * d, 1.2f * d, d }, heights = { 0.56f * d, 0.7f * d, 2.1f * d };
        // y builds up the heights of the boxes below. The centres are therefore 0.056, 0.182 and
        // 0.462, each at z = -3.
        for (int i = 0; i < 3; y += heights[i++])
        {
            SimAssist.Near(widths[i], heights[i], widths[i], p[i].BoxShape.State.Dimensions);
            SimAssist.Near(0, y + heights[i] / 2, -3, p[i].State.Pose.Position);
            Assert.Equal(new Vector4(0.2f, 0.4f, 0.2f, 1), p[i].BoxShape.State.DiffuseColor);
        }

        // Joints are looked up base to turret and turret to barrel, the same direction
        // SimAssist.Joint checks.
        Assert.True(Sim.Within(() => SimAssist.Joint(p[0], p[1]) != null && SimAssist.Joint(p[1], p[2]) != null), "joints");
        Assert.True(p[0].PhysicsEntity.IsKinematic);
    }

    [Fact]
    public void Start_WithoutConfig_SavesDefaults_Waits_ThenAdoptsTheNamedEntity_FaultsOnceItIsDeleted()
    {
        string name = "MyCannon" + Guid.NewGuid().ToString("N"), manifest = Adopting(name);
        var before = SimAssist.Now();
        using var host = new HostSession(manifest);
        XElement saved = Load(manifest, "new.xml");
        // With no config, the saved defaults turn off InsertEntity and give a fire power of 250.
        Assert.Equal(new[] { "false", "250" }, new[] { saved.Element("InsertEntity").Value, saved.Element("FirePower").Value });
        // Fire runs on a worker thread because the reply is expected to wait until the named
        // entity exists.
        var fire = Tasks.Task.Run(() => host.Run(S + "Fire"));
        Assert.False(fire.Wait(500), "replied before adopting");
        // The service must not insert a cannon of its own while it waits.
        Assert.DoesNotContain(SimulationEngine.Entities, e => !before.Contains(e) && e is BallCannonEntity);
        var mine = new BallCannonEntity(new Vector3(5, 0, 7), "CellWall.jpg", 0.2f);
        mine.State.Name = name;
        SimulationEngine.GlobalInstancePort.Insert(mine);
        Assert.True(fire.Wait(5000) && fire.Result.StartsWith("<"));
        Vector3 at = SimAssist.New(before, "CannonBall:").State.Pose.Position;
        // The ball starts above the adopted cannon, so its X and Z match the cannon's position (5,
        // 7).
        Assert.Equal(new[] { 5f, 7f }, new[] { at.X, at.Z });

        SimulationEngine.GlobalInstancePort.Post(new DeleteSimulationEntity(mine));
        Assert.True(Sim.Within(() => !SimulationEngine.Entities.Contains(mine)), "not deleted");
        // The short wait lets the service notice the deletion before the operations are sent.
        Thread.Sleep(300);
        foreach (string op in new[] { S + "Fire", Set("ElevationAngle", "1"), Set("RotationAngle", "1"), Set("FirePower", "1") })
        {
            // Each operation runs on a worker with a three-second limit, so a reply that never
            // comes fails the test instead of hanging it.
            var reply = Tasks.Task.Run(() => host.Run(op));
            Assert.True(reply.Wait(3000) && reply.Result.StartsWith("Fault:"), op);
        }
    }

    [Fact]
    public void Fire_InsertsBallPastMuzzle_PushedByFirePowerAlongBarrel_WithStateBall()
    {
        var before = SimAssist.Now();
        // The edit sets the ball mass and adds a ball texture. The checks below expect both on the
        // ball.
        using var host = new HostSession(Setup(c => { c.Element("BallMass").Value = "0.3"; c.Add(new XElement("BallTexture", "b.jpg")); }));
        Vector3 barrel = Parts(before)[2].State.Pose.Position;
        BallEntity ball = Fire(host, before);
        // A ball diameter plus 1 cm past the muzzle (barrel 0.42 high, ball radius 0.1).
        SimAssist.Near(barrel.X, barrel.Y + 0.21f + 0.2f + 0.01f, barrel.Z, ball.State.Pose.Position);
        // There is exactly one applied force, straight up Y with magnitude 500, for this config.
        SimAssist.Near(0, 500, 0, Assert.Single(ball.PhysicsEntity.AppliedForces));
        var shape = ball.SphereShape.State;
        // A tuple compares mass, radius, texture and colour in one assertion. The colour is opaque
        // red.
        Assert.Equal((0.3f, 0.1f, "b.jpg", new Vector4(1, 0, 0, 1)), (shape.MassDensity.Mass, shape.Radius, ball.State.Assets.DefaultTexture, shape.DiffuseColor));
    }

    [Fact]
    public void Fire_BallPastLifeRangeIsDeletedAtNextFrame_LifeRangeZeroNever()
    {
        // The first case, 100, deletes a ball that has moved further than that. The second case,
        // 0, turns deletion off.
        foreach (string range in new[] { "100", "0" })
        {
            var before = SimAssist.Now();
            using var host = new HostSession(Setup(c => c.Element("BallLifeRange").Value = range));
            BallEntity ball = Fire(host, before);
            Vector3 start = ball.State.Pose.Position;
            // After moving 99 along Z, the ball is inside the range, so it must still be there
            // after 300 ms.
            ball.State.Pose.Position = start + new Vector3(0, 0, 99);
            Thread.Sleep(300);
            Assert.Contains(ball, SimulationEngine.Entities);
            // 101 is just past the range of 100.
            ball.State.Pose.Position = start + new Vector3(0, 0, 101);
            // For range 100 the ball must disappear within a second. For range 0, Within times out
            // and returns false, which is also what the assertion expects.
            Assert.Equal(range != "0", Sim.Within(() => !SimulationEngine.Entities.Contains(ball), 1000));
        }
    }

    [Fact]
    public void SetElevationAndRotationAngle_DriveTheirJoints_AreSavedAndRestoredAtStart()
    {
        // The same manifest and folder serve both runs, so run 1 starts from the config that run 0
        // saved.
        string manifest = Setup();
        for (int run = 0; run < 2; run++)
        {
            var before = SimAssist.Now();
            using var host = new HostSession(manifest);
            SingleShapeEntity[] p = Parts(before);
            if (run == 0)
            {
                Assert.StartsWith("<", host.Run(Set("ElevationAngle", "0.5")));
                Assert.StartsWith("<", host.Run(Set("RotationAngle", "-1.25")));
                Assert.Equal(new[] { 0.5f, -1.25f }, new[] { Saved(manifest, "ElevationAngle", 0.5f), Saved(manifest, "RotationAngle", -1.25f) });
            }

            // Rotation turns the turret on the base about X, elevation the barrel on the turret about Y.
            Assert.True(Sim.Within(() => SimAssist.Drives(SimAssist.Joint(p[0], p[1]), 1, 0, 0, -1.25)
                && SimAssist.Drives(SimAssist.Joint(p[1], p[2]), 0, 1, 0, 0.5)), "drives, run " + run);
        }
    }

    [Fact]
    public void SetFirePower_NextFireUsesIt_AndItIsSaved()
    {
        var before = SimAssist.Now();
        string manifest = Setup();
        using var host = new HostSession(manifest);
        Assert.StartsWith("<", host.Run(Set("FirePower", "123.5")));
        // The value is read back from the config file, so this confirms it was saved and not only
        // held in memory.
        Assert.Equal(123.5f, Saved(manifest, "FirePower", 123.5f));
        // The force on the next ball must equal the new fire power, straight up Y.
        SimAssist.Near(0, 123.5f, 0, Fire(host, before).PhysicsEntity.AppliedForces[0]);
    }

    [Fact]
    public void Get_RepliesTheConfigsState()
    {
        string manifest = Setup(c => c.Element("Position").Element("X").Value = "1.5");
        using var host = new HostSession(manifest);
        XElement state = host.Xml(S + "Get");
        // Every leaf of the saved config, which has X set to 1.5, must appear in the Get reply.
        foreach (XElement leaf in Load(manifest).Descendants().Where(e => !e.HasElements))
        {
            // The leaf's path is walked from the root, with the root itself skipped. For example,
            // Position/X becomes state.Element("Position").Element("X").
            string got = leaf.AncestorsAndSelf().Reverse().Skip(1).Aggregate(state, (e, step) => e.Element(step.Name)).Value;
            // A leaf matches as text, or as a float when the text differs but the number is the
            // same.
            Assert.True(got == leaf.Value || (float)new XElement("v", got) == (float)leaf, leaf.Name + ": " + got);
        }
    }
}
