namespace Robotics.Tests
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using DRAVEVIO.Robotics.Controllers.Discovery;
    using Microsoft.Dss.Core;
    using Xunit;

    /// <summary>The ACPM controller service, /tallador, as the host starts it.</summary>
    public class ControllerServiceTests
    {
        private const string Manifest = "002_DRAVEVIORoboticsACPM/Controller.manifest.xml";
        private const string LoadProgram = "/tallador LoadRapid <RapidNameRef><Name>MainProgram.pgf</Name></RapidNameRef>";
        private const string Counter = "<Module>MainModule</Module><Name>Counter</Name>";

        private static string[] Items(XElement element, string name)
        {
            return element.Element(name).Elements().Select(e => e.Value).ToArray();
        }

        private static string StartStop(bool start)
        {
            return "/tallador StartStopRapidTask <StartStopRequest><Start>" + (start ? "true" : "false") + "</Start></StartStopRequest>";
        }

        private static string SetOutput(bool value)
        {
            return "/tallador SetDigitalSignal <DigitalSignalValue><Name>AcpmOutput</Name><Value>" + (value ? "true" : "false") + "</Value></DigitalSignalValue>";
        }

        private static string SetCounter(string value)
        {
            return "/tallador SetRapidData <RapidDataValue>" + Counter + "<Value>" + value + "</Value></RapidDataValue>";
        }

        /// <summary>Asserts the next notification's operation and returns its body.</summary>
        private static XElement Next(HostSession host, string operation)
        {
            string line = host.Next();
            Assert.NotNull(line);
            Assert.StartsWith("Notification " + operation + ": ", line);
            return XElement.Parse(line.Substring(line.IndexOf(": ") + 2));
        }

        [Fact]
        public void Get_And_HttpGet_ReportTheVirtualSystem()
        {
            string folder = Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                Assert.StartsWith("<", host.Run("/tallador AddDigitalSignalSubscription <DigitalSignalNameRef><Name>AcpmOutput</Name></DigitalSignalNameRef>"));
                XElement http = host.Xml("/tallador HttpGet").Element("State");
                foreach (XElement state in new XElement[] { host.Xml("/tallador Get"), http })
                {
                    Assert.Equal("SystemV140", (string)state.Element("SystemName"));
                    Assert.Equal("1.0.0.0", (string)state.Element("Version"));
                    Assert.Equal(Path.Combine(folder, "SystemV140"), (string)state.Element("Path"));
                    Assert.Equal("true", (string)state.Element("Connected"));
                    Assert.Equal("false", (string)state.Element("RapidTaskRunning"));
                    Assert.Equal(new[] { "MainProgram.pgf" }, Items(state, "Programs"));
                    Assert.Equal(new[] { "MainModule.mod", "Utility.mod" }, Items(state, "Modules"));
                    Assert.Equal("Unknown", (string)state.Element("LoadedProgram"));
                    Assert.Empty(Items(state, "LoadedModules"));
                    Assert.Equal(new[] { "AcpmInput" }, Items(state, "DigitalInputSignals"));
                    Assert.Equal(new[] { "AcpmOutput" }, Items(state, "DigitalOutputSignals"));
                    Assert.Equal(new[] { "IO/AcpmOutput" }, Items(state, "ActiveSubscriptions"));
                }
            }
        }

        [Fact]
        public void Get_WithoutSystem_IsTheDisconnectedDefault()
        {
            Systems.Make();
            try
            {
                using (HostSession host = new HostSession(Manifest))
                {
                    foreach (XElement state in new XElement[] { host.Xml("/tallador Get"), host.Xml("/tallador HttpGet").Element("State") })
                    {
                        Assert.Equal("false", (string)state.Element("Connected"));
                        Assert.Equal("Unknown", (string)state.Element("SystemName"));
                        Assert.Equal("0.0.0.0", (string)state.Element("Version"));
                    }
                }
            }
            finally
            {
                // A service that failed to start stays listed (HostSession is never made), so the
                // next test would find it at /tallador.
                ServiceDirectory.Clear();
            }
        }

        [Fact]
        public void Get_UsesTheConfiguredSystem()
        {
            string folder = Systems.Make("AAA", "Other");
            string manifest = Path.Combine(folder, "tallador.manifest.xml");
            File.WriteAllText(manifest, "<Manifest><Service contract=\"http://schemas.dravevio.com/robotics/acpm/tallador.html\"><Partner name=\"StateService\" service=\"state.xml\" /></Service></Manifest>");
            File.WriteAllText(Path.Combine(folder, "state.xml"), "<ControllerState><SystemName>Other</SystemName></ControllerState>");
            using (HostSession host = new HostSession(manifest))
            {
                XElement state = host.Xml("/tallador Get");
                Assert.Equal("Other", (string)state.Element("SystemName"));
                Assert.Equal(Path.Combine(folder, "Other"), (string)state.Element("Path"));
                Assert.Equal("Other", (string)host.Xml("/tallador GetSystemInfo").Element("Name"));
            }
        }

        [Fact]
        public void GetSystemInfo_GivesIdNameAndAddress()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                XElement info = host.Xml("/tallador GetSystemInfo");
                Assert.Equal(new NetworkScanner().GetControllers()[0].SystemId.ToString(), (string)info.Element("Id"));
                Assert.Equal("SystemV140", (string)info.Element("Name"));
                Assert.Equal("127.0.0.1", (string)info.Element("IPAddress"));
            }
        }

        [Fact]
        public void LoadRapid_LoadsAListedProgramIntoTheTask_AndFaultsOnAnUnlistedName()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                Assert.StartsWith("Fault:", host.Run("/tallador LoadRapid <RapidNameRef><Name>Missing.pgf</Name></RapidNameRef>"));
                Assert.Empty(Items(host.Xml("/tallador Get"), "LoadedModules"));

                Assert.StartsWith("<", host.Run(LoadProgram));
                XElement state = host.Xml("/tallador Get");
                Assert.Equal("MainProgram.pgf", (string)state.Element("LoadedProgram"));
                Assert.Equal(new[] { "MainModule" }, Items(state, "LoadedModules"));

                // A module joins the program's modules; the loaded program stays.
                Assert.StartsWith("<", host.Run("/tallador LoadRapid <RapidNameRef><Name>Utility.mod</Name></RapidNameRef>"));
                state = host.Xml("/tallador Get");
                Assert.Equal("MainProgram.pgf", (string)state.Element("LoadedProgram"));
                Assert.Equal(new[] { "MainModule", "Utility" }, Items(state, "LoadedModules"));
            }
        }

        [Fact]
        public void StartStopRapidTask_And_ResetProgramPointer()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                host.Run(LoadProgram);
                Assert.StartsWith("<", host.Run(StartStop(true)));
                Assert.Equal("true", (string)host.Xml("/tallador Get").Element("RapidTaskRunning"));
                Assert.StartsWith("<", host.Run(StartStop(false)));
                Assert.Equal("false", (string)host.Xml("/tallador Get").Element("RapidTaskRunning"));
                Assert.StartsWith("<", host.Run("/tallador ResetProgramPointer"));
            }
        }

        [Fact]
        public void RapidData_ListGetSet()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                host.Run(LoadProgram);
                XElement list = host.Xml("/tallador ListRapidData <RapidModuleNameRef><Name>MainModule</Name></RapidModuleNameRef>");
                Assert.Equal(new[] { "IsValid", "Counter" }, Items(list, "Items"));
                Assert.StartsWith("Fault:", host.Run("/tallador ListRapidData <RapidModuleNameRef><Name>Utility</Name></RapidModuleNameRef>"));

                Assert.Equal("0", (string)host.Xml("/tallador GetRapidData <RapidDataNameRef>" + Counter + "</RapidDataNameRef>").Element("Value"));
                Assert.StartsWith("<", host.Run(SetCounter("7")));
                Assert.Equal("7", (string)host.Xml("/tallador GetRapidData <RapidDataNameRef>" + Counter + "</RapidDataNameRef>").Element("Value"));
            }
        }

        [Fact]
        public void GetActiveMechanicalUnit_IsRob1()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                XElement unit = host.Xml("/tallador GetActiveMechanicalUnit");
                Assert.Equal("ROB_1", (string)unit.Element("Name"));
                Assert.Equal(6, (int)unit.Element("NoOfAxes"));
                Assert.Equal("tool0", (string)unit.Element("Tool"));
                Assert.Equal("wobj0", (string)unit.Element("WorkObject"));
            }
        }

        [Fact]
        public void DigitalSignal_GetSet()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                const string get = "/tallador GetDigitalSignal <DigitalSignalNameRef><Name>AcpmOutput</Name></DigitalSignalNameRef>";
                Assert.Equal("false", (string)host.Xml(get).Element("Value"));
                Assert.StartsWith("<", host.Run(SetOutput(true)));
                XElement value = host.Xml(get);
                Assert.Equal("AcpmOutput", (string)value.Element("Name"));
                Assert.Equal("true", (string)value.Element("Value"));
            }
        }

        [Fact]
        public void SubscribeDigitalSignal_NotifiesOnceWithTheNewValue_AndFaultsOnAnUnknownSignal()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                Assert.StartsWith("Fault:", host.Run("/tallador SubscribeDigitalSignal <DigitalSignalSubscriptionRequest><Signals><string>Nope</string></Signals></DigitalSignalSubscriptionRequest>"));
                Assert.StartsWith("<", host.Run("/tallador SubscribeDigitalSignal <DigitalSignalSubscriptionRequest><Signals><string>AcpmOutput</string></Signals></DigitalSignalSubscriptionRequest>"));
                host.Run(SetOutput(true));
                XElement body = Next(host, "SetDigitalSignal");
                Assert.Equal("AcpmOutput", (string)body.Element("Name"));
                Assert.Equal("true", (string)body.Element("Value"));
                Assert.Null(host.Next(500));
            }
        }

        [Fact]
        public void SubscribeRapidData_NotifiesOnceWithTheNewValue()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                host.Run(LoadProgram);
                Assert.StartsWith("<", host.Run("/tallador SubscribeRapidData <RapidDataSubscriptionRequest><Names><RapidDataNameRef>" + Counter + "</RapidDataNameRef></Names></RapidDataSubscriptionRequest>"));
                host.Run(SetCounter("3"));
                XElement body = Next(host, "SetRapidData");
                Assert.Equal("Counter", (string)body.Element("Name"));
                Assert.Equal("3", (string)body.Element("Value"));
                Assert.Null(host.Next(500));
            }
        }

        [Fact]
        public void Subscribe_NotifiesUpdates_AndValueChangesOfAddedSubscriptions()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                Assert.StartsWith("<", host.Run("/tallador Subscribe"));
                host.Run(LoadProgram);
                Assert.Equal("MainProgram.pgf", (string)Next(host, "LoadRapid").Element("Name"));
                host.Run(StartStop(true));
                Assert.Equal("true", (string)Next(host, "StartStopRapidTask").Element("Start"));
                host.Run(StartStop(false));
                Assert.Equal("false", (string)Next(host, "StartStopRapidTask").Element("Start"));
                host.Run("/tallador ResetProgramPointer");
                Next(host, "ResetProgramPointer");

                // Before a subscription is added, value changes reach no generic subscriber.
                host.Run(SetOutput(true));
                host.Run(SetCounter("1"));
                Assert.Null(host.Next(500));

                // Added twice, the signal is still watched once.
                for (int i = 0; i < 2; i++)
                {
                    host.Run("/tallador AddDigitalSignalSubscription <DigitalSignalNameRef><Name>AcpmOutput</Name></DigitalSignalNameRef>");
                    Next(host, "AddDigitalSignalSubscription");
                }

                host.Run(SetOutput(false));
                XElement signal = Next(host, "SetDigitalSignal");
                Assert.Equal("AcpmOutput", (string)signal.Element("Name"));
                Assert.Equal("false", (string)signal.Element("Value"));

                host.Run("/tallador AddRapidSubscription <RapidDataNameRef>" + Counter + "</RapidDataNameRef>");
                Next(host, "AddRapidSubscription");
                host.Run(SetCounter("2"));
                XElement data = Next(host, "SetRapidData");
                Assert.Equal("Counter", (string)data.Element("Name"));
                Assert.Equal("2", (string)data.Element("Value"));
                Assert.Null(host.Next(500));
                Assert.Equal(new[] { "IO/AcpmOutput", "Rapid/MainModule/Counter" }, Items(host.Xml("/tallador Get"), "ActiveSubscriptions"));
            }
        }
    }
}
