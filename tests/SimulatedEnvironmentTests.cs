/*
 * Sim holds the polling helpers and manifest writers, and the tests for the /simulatedenvironment
 * service use them. Each test writes a manifest, with or without a state.xml, into a new folder.
 * It clears the main camera, starts the host, and then compares Look strings for the ground, sky,
 * sun and camera with the expected strings until they match. The Replace tests check that only the
 * changed part is rebuilt and saved. They also check that a request with no real change leaves the
 * scene, the state file and the Get reply as they were.
 */
namespace Robotics.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Robotics.PhysicalModel;
    using Microsoft.Robotics.Simulation.Engine;
    using Xunit;
    using xna = Microsoft.Xna.Framework;

    /// <summary>Waiting on the simulation; manifests in new folders.</summary>
    internal static class Sim
    {
        /// <summary>Whether the condition holds within the time.</summary>
        public static bool Within(Func<bool> condition, int milliseconds = 5000)
        {
            // The condition is tried every 10 ms until the deadline passes.
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; Thread.Sleep(10))
            {
                if (condition())
                    return true;
            }

            // A last check after the deadline counts a condition that became true during the final
            // sleep. With a limit of 0 ms, the condition is tried only once, here.
            return condition();
        }

        public static void Until(Func<bool> condition, string what)
        {
            Assert.True(Within(condition), "timed out waiting for " + what);
        }

        public static void Eventually(string expected, Func<string> actual)
        {
            // The result of the wait is ignored, because the assertion after it fails with both
            // the expected and the actual string.
            Within(() => actual() == expected);
            Assert.Equal(expected, actual());
        }

        /// <summary>A manifest in a new folder: the service with state.xml (written if given) and the other partners.</summary>
        public static string Manifest(string contract, string state, string partners = "")
        {
            string folder = Path.Combine(Path.GetTempPath(), "sim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A null state means no state.xml is written, so the service starts without a config.
            if (state != null)
                File.WriteAllText(Path.Combine(folder, "state.xml"), state);
            string manifest = Path.Combine(folder, "manifest.xml");
            // Partners are inserted as raw XML inside the service element, after the StateService
            // partner.
            File.WriteAllText(manifest, "<Manifest><Service contract=\"" + contract + "\"><Partner name=\"StateService\" service=\"state.xml\" />" + partners + "</Service></Manifest>");
            return manifest;
        }

        /// <summary>
        /// This matches the state.xml name that Manifest writes, in the manifest's folder.
        /// </summary>
        public static string StateFile(string manifest)
        {
            return Path.Combine(Path.GetDirectoryName(manifest), "state.xml");
        }
    }

    /// <summary>The simulated environment, /simulatedenvironment, as the host starts it.</summary>
    public class SimulatedEnvironmentTests
    {
        public const string Contract = "http://schemas.dravevio.com/robotics/acpm/simulatedenvironment.html";

        /// <summary>
        /// Every coordinate is distinct (1 to 12), so each vector in a Look string shows which
        /// config member it came from.
        /// </summary>
        private const string Config = "<SimulatedEnvironmentState>"
            + "<CameraLookAtPoint><X>1</X><Y>2</Y><Z>3</Z></CameraLookAtPoint><CameraPosition><X>4</X><Y>5</Y><Z>6</Z></CameraPosition>"
            + "<GroundTexture>Grass.dds</GroundTexture><SkyLightingTexture>dusk_diff.dds</SkyLightingTexture><SkyVisualTexture>dusk.dds</SkyVisualTexture>"
            + "<SunDirection><X>7</X><Y>8</Y><Z>9</Z></SunDirection><SunPosition><X>10</X><Y>11</Y><Z>12</Z></SunPosition></SimulatedEnvironmentState>";

        /// <summary>
        /// These are the entity names passed to Look, in the same order as ConfigLooks and the
        /// Replace test's part index. "camera" is handled by Look itself and is not looked up as an
        /// entity.
        /// </summary>
        private static readonly string[] Parts = { "simple ground", "sky", "sun", "camera" };

        /// <summary>
        /// This is what Look returns for each part under Config. For example, the sun gives its
        /// type, colour 1 1 1 1, shadows True, direction (7 8 9) and position (10 11 12).
        /// </summary>
        private static readonly string[] ConfigLooks = { "Grass.dds", "dusk_diff.dds dusk.dds", "Directional 1 1 1 1 True (7 8 9) (10 11 12)", "(1 2 3) (4 5 6)" };

        private static string V(xna.Vector3 v)
        {
            // The invariant culture keeps the decimal point the same on any machine culture.
            return string.Format(CultureInfo.InvariantCulture, "({0} {1} {2})", v.X, v.Y, v.Z);
        }

        /// <summary>What the scene shows of a part: the ground's texture, the sky's, the sun, the camera.</summary>
        private static string Look(string part)
        {
            // The entity is found by name. A missing entity or one of another type makes Look
            // return null, so the comparison fails.
            VisualEntity e = SimulationEngine.FindEntity(part);
            CameraEntity camera = SimulationEngine.MainCamera;
            LightSourceEntity sun = e as LightSourceEntity;
            SkyEntity sky = e as SkyEntity;
            // The camera is read from the main camera and not by name. The sun's direction is
            // converted to the XNA type so V can format it.
            return part == "camera" ? V(camera.LookAt) + " " + V(camera.Position)
                : sun != null ? string.Join(" ", sun.Type, sun.Color.X, sun.Color.Y, sun.Color.Z, sun.Color.W, sun.CastsShadows, V(TypeConversion.ToXNA(sun.Direction)), V(sun.Position))
                : sky != null ? sky.LightingTexture + " " + sky.VisualTexture
                : e is HeightFieldEntity ? e.State.Assets.DefaultTexture : null;
        }

        private static HostSession Start(string manifest)
        {
            // Zeroing the camera first means the camera left by an earlier test cannot already
            // match the expected look.
            SimulationEngine.MainCamera.Position = xna.Vector3.Zero;
            SimulationEngine.MainCamera.LookAt = xna.Vector3.Zero;
            return new HostSession(manifest);
        }

        private static void AssertScene(string[] looks)
        {
            // Each part is waited on in turn, for up to five seconds each.
            for (int i = 0; i < Parts.Length; i++)
                Sim.Eventually(looks[i], () => Look(Parts[i]));
        }

        [Fact]
        public void Start_NoConfig_BuildsDefaultSceneAndSavesState()
        {
            string manifest = Sim.Manifest(Contract, null);
            using (Start(manifest))
            {
                // These are the scene defaults when no state file exists. The camera and sun
                // vectors print with at most two decimals.
                AssertScene(new[] { "WoodFloor.dds", "sky_diff.dds sky.dds", "Directional 1 1 1 1 True (-0.38 -0.78 -0.49) (0 3 3)", "(-41.48 -16.85 -111.93) (6.77 1.86 9.21)" });
                // Without a config, the service writes its state to state.xml, starting with the
                // default ground texture.
                Assert.Equal("WoodFloor.dds", (string)XElement.Load(Sim.StateFile(manifest)).Element("GroundTexture"));
            }
        }

        [Fact]
        public void Start_WithConfig_UsesItsCameraSunAndTextures()
        {
            using (Start(Sim.Manifest(Contract, Config)))
                AssertScene(ConfigLooks);
        }

        [Theory]
        [InlineData(0, "Grass.dds", "Sand.dds", "Sand.dds")]
        [InlineData(1, "dusk.dds", "night.dds", "dusk_diff.dds night.dds")]
        [InlineData(2, "<X>7</X>", "<X>-7</X>", "Directional 1 1 1 1 True (-7 8 9) (10 11 12)")]
        [InlineData(3, "<X>1</X>", "<X>-1</X>", "(-1 2 3) (4 5 6)")]
        public void Replace_OnePart_RebuildsItAloneAndSaves(int part, string from, string to, string look)
        {
            // In each row, from is replaced by to in Config, and look is the new Look of that
            // part. Each from string occurs in one place only. For example, "<X>7</X>" occurs only
            // in SunDirection, and "dusk.dds" does not match "dusk_diff.dds".
            string manifest = Sim.Manifest(Contract, Config);
            using (HostSession host = Start(manifest))
            {
                AssertScene(ConfigLooks);
                // This snapshot of the entity array is compared after the replace, so any rebuilt
                // entity other than the part shows up.
                VisualEntity[] before = SimulationEngine.Entities;
                host.Xml("/simulatedenvironment Replace " + Config.Replace(from, to));
                // The saved file must hold the new text.
                Assert.Contains(to, File.ReadAllText(Sim.StateFile(manifest)));
                string[] looks = (string[])ConfigLooks.Clone();
                looks[part] = look;
                AssertScene(looks);
                // Leaving out the changed part by name, the other entities must be the same and in
                // the same order.
                Func<VisualEntity[], VisualEntity[]> others = all => all.Where(e => e.State.Name != Parts[part]).ToArray();
                Assert.Equal(others(before), others(SimulationEngine.Entities));
                // An unchanged count means the part was replaced by exactly one entity and not
                // duplicated.
                Assert.Equal(before.Length, SimulationEngine.Entities.Length);
            }
        }

        [Theory]
        [InlineData("same")]
        [InlineData("case")]
        [InlineData("zero")]
        public void Replace_NoRealChange_ChangesAndSavesNothing(string kind)
        {
            // "case" changes only the letter case of the texture names. "zero" replaces every
            // whole-number X, Y and Z with 0, for example "<X>10<" becomes "<X>0<". The test
            // expects neither to count as a change.
            string body = kind == "case" ? Config.Replace("Grass", "GRASS").Replace("dusk", "Dusk")
                : kind == "zero" ? Regex.Replace(Config, "<([XYZ])>[0-9]+<", "<$1>0<") : Config;
            string manifest = Sim.Manifest(Contract, Config);
            using (HostSession host = Start(manifest))
            {
                AssertScene(ConfigLooks);
                VisualEntity[] before = SimulationEngine.Entities;
                host.Xml("/simulatedenvironment Replace " + body);
                // There is no change to poll for, so a fixed wait gives any rebuild time to show
                // up.
                Thread.Sleep(300);
                Assert.Equal(before, SimulationEngine.Entities);
                AssertScene(ConfigLooks);
                // The file must still be the exact Config text, which shows it was not rewritten.
                Assert.Equal(Config, File.ReadAllText(Sim.StateFile(manifest)));
                // The stored state must stay the original one, not the case-changed or zeroed
                // body.
                Assert.Equal(XElement.Parse(Config).ToString(), host.Xml("/simulatedenvironment Get").ToString());
            }
        }

        [Fact]
        public void Get_RepliesState()
        {
            using (HostSession host = Start(Sim.Manifest(Contract, Config)))
                Assert.Equal(XElement.Parse(Config).ToString(), host.Xml("/simulatedenvironment Get").ToString());
        }
    }
}
