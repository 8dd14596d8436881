/*
 * Runs the /talladortest service, whose Get carries out a whole test sequence against the
 * controller in the same host and replies with what it observed, faulting when a step fails. The
 * first test checks that reply and the effects the sequence leaves on /tallador and /quarilia; the
 * second breaks the system two ways so that Get faults.
 */
namespace Robotics.Tests
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using DRAVEVIO.Robotics.Controllers.Discovery;
    using Xunit;

    /// <summary>The controller test service, /talladortest, as the host starts it.</summary>
    public class ControllerTestServiceTests
    {
        private const string Manifest = "ControllerTest/ControllerTest.manifest.xml";

        [Fact]
        public void Get_RunsTheWholeTestAgainstSystemV140()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                // One Get runs every step; the reply's fields hold values read during the run.
                XElement state = host.Xml("/talladortest Get");
                ControllerInfo system = new NetworkScanner().GetControllers()[0];
                Assert.Equal("SystemV140", (string)state.Element("SystemName"));
                Assert.Equal(system.SystemId.ToString(), (string)state.Element("SystemId"));
                Assert.Equal("127.0.0.1", (string)state.Element("IPAddress"));
                Assert.Equal("ROB_1", (string)state.Element("MechanicalUnit").Element("Name"));
                Assert.Equal(6, (int)state.Element("MechanicalUnit").Element("NoOfAxes"));
                Assert.Equal(new string[] { "IsValid", "Counter" }, state.Element("InScope").Elements().Select(e => e.Value).ToArray());
                // IsValid read FALSE during the run, yet GetRapidData below reads TRUE once the
                // run is over.
                Assert.Equal("/MainModule/IsValid = FALSE", (string)state.Element("InScopeValue"));
                Assert.Equal("False", (string)state.Element("ACPMInput"));
                Assert.Equal("Test seems to have run ok, see VPL log for errors", (string)state.Element("Result"));

                XElement isValid = host.Xml("/tallador GetRapidData <RapidDataNameRef><Module>MainModule</Module><Name>IsValid</Name></RapidDataNameRef>");
                Assert.Equal("TRUE", (string)isValid.Element("Value"));
                XElement output = host.Xml("/tallador GetDigitalSignal <DigitalSignalNameRef><Name>AcpmOutput</Name></DigitalSignalNameRef>");
                Assert.Equal("true", (string)output.Element("Value"));

                // The joint service in the same host reports the same system and, once subscribed,
                // sends JointValuesEvent notifications.
                Assert.Equal("SystemV140", (string)host.Xml("/quarilia Get").Element("SystemName"));
                Assert.StartsWith("<", host.Run("/quarilia Subscribe"));
                Assert.StartsWith("Notification JointValuesEvent: ", host.Next());
            }
        }

        [Fact]
        public void Get_FaultsWhenAStepFails()
        {
            // No system named SystemV140: the joint stream Connect fails.
            Systems.Make("Other");
            using (HostSession host = new HostSession(Manifest))
            {
                Assert.StartsWith("Fault:", host.Run("/talladortest Get"));
            }

            // No program in the system: LoadProgram fails.
            string folder = Systems.Make("SystemV140");
            // Every .pgf under the system's HOME/ACM_Rapid folder is removed before the second
            // host starts.
            foreach (string pgf in Directory.GetFiles(Path.Combine(folder, "SystemV140", "HOME", "ACM_Rapid"), "*.pgf"))
                File.Delete(pgf);
            using (HostSession host = new HostSession(Manifest))
            {
                Assert.StartsWith("Fault:", host.Run("/talladortest Get"));
            }
        }
    }
}
