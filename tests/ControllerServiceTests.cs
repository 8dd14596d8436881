/*
 * Drives the /tallador controller service inside a HostSession started from a manifest, sending
 * text commands of the form "/tallador Operation <Body>" and checking the replies. Run returns the
 * reply text, which these tests count as success when it starts with "<" and as a fault when it
 * starts with "Fault:"; Xml returns the reply as an element, and Next reads the notifications
 * queued for the session. Each test first calls Systems.Make to lay out the virtual systems the
 * host will see, then opens a new host in a using block so that no service state carries over to
 * the next test. The notification tests depend on order: subscribe, act, read each expected
 * notification in turn, then expect no more.
 */
namespace Robotics.Tests
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using DRAVEVIO.Robotics.ACPM;
    using DRAVEVIO.Robotics.Controllers.Discovery;
    using Xunit;

    /// <summary>The ACPM controller service, /tallador, as the host starts it.</summary>
    public class ControllerServiceTests
    {
        /// <summary>
        /// Every test here starts from this manifest except the two that write their own, pointing
        /// at a state file.
        /// </summary>
        private const string Manifest = "ACPM/Controller.manifest.xml";
        /// <summary>
        /// Loads MainProgram.pgf, whose module MainModule holds the Counter variable; the tests
        /// that read, set or subscribe to Counter send this first.
        /// </summary>
        private const string LoadProgram = "/tallador LoadRapid <RapidNameRef><Name>MainProgram.pgf</Name></RapidNameRef>";
        /// <summary>
        /// One fragment naming Counter in MainModule, spliced into the GetRapidData, SetRapidData,
        /// SubscribeRapidData and AddRapidSubscription bodies so that each names the same variable.
        /// </summary>
        private const string Counter = "<Module>MainModule</Module><Name>Counter</Name>";
        private const string GetCounter = "/tallador GetRapidData <RapidDataNameRef>" + Counter + "</RapidDataNameRef>";
        /// <summary>
        /// Adds AcpmOutput to what the generic Subscribe watches; Get then lists it under
        /// ActiveSubscriptions as "IO/AcpmOutput".
        /// </summary>
        private const string AddOutput = "/tallador AddDigitalSignalSubscription <DigitalSignalNameRef><Name>AcpmOutput</Name></DigitalSignalNameRef>";

        private static string V(XElement element, string name)
        {
            // The explicit string conversion gives null for a missing child instead of throwing,
            // so an absent element shows up as a null in the compared array.
            return (string)element.Element(name);
        }

        private static string[] Items(XElement element, string name)
        {
            // A missing child throws here and fails the test; a child with no children gives an
            // empty array, which the LoadedModules checks rely on.
            return element.Element(name).Elements().Select(e => e.Value).ToArray();
        }

        private static string StartStop(string start)
        {
            // The start text goes in verbatim: the tests pass "true" to start the task and "false"
            // to stop it.
            return "/tallador StartStopRapidTask <StartStopRequest><Start>" + start + "</Start></StartStopRequest>";
        }

        private static string SetOutput(string value)
        {
            return "/tallador SetDigitalSignal <DigitalSignalValue><Name>AcpmOutput</Name><Value>" + value + "</Value></DigitalSignalValue>";
        }

        private static string SetCounter(string value)
        {
            // The value is inserted as text, so SetCounter("7") later reads back as "7" from
            // GetRapidData.
            return "/tallador SetRapidData <RapidDataValue>" + Counter + "<Value>" + value + "</Value></RapidDataValue>";
        }

        /// <summary>Asserts the next notification's operation and returns its body.</summary>
        private static XElement Next(HostSession host, string operation, string name = null, string value = null)
        {
            // Waits with no timeout given; a null means no notification came, and the next line
            // turns that into a failure rather than a parse error.
            string line = host.Next();
            Assert.NotNull(line);
            Assert.StartsWith("Notification " + operation + ": ", line);
            // For "Notification SetDigitalSignal: <DigitalSignalValue>...</DigitalSignalValue>"
            // the text after the first ": " is the body element.
            XElement body = XElement.Parse(line.Substring(line.IndexOf(": ") + 2));
            // With a name but no value the check still runs and expects the body to have no Value
            // element; with no name only the operation is checked.
            if (name != null)
                Assert.Equal(new[] { name, value }, new[] { V(body, "Name"), V(body, "Value") });
            return body;
        }

        [Fact]
        public void Get_And_HttpGet_ReportTheVirtualSystem()
        {
            string folder = Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                // The subscription is added first so that ActiveSubscriptions has an entry to
                // compare.
                Assert.StartsWith("<", host.Run(AddOutput));
                // HttpGet wraps the same state in a State element; both shapes must carry
                // identical values.
                foreach (XElement state in new[] { host.Xml("/tallador Get"), host.Xml("/tallador HttpGet").Element("State") })
                {
                    // Path is the system's folder inside the one Systems.Make returned; before any
                    // LoadRapid the task is not running and LoadedProgram is "Unknown".
                    Assert.Equal(new[] { "SystemV140", "1.0.0.0", Path.Combine(folder, "SystemV140"), "true", "false", "Unknown" },
                        new[] { "SystemName", "Version", "Path", "Connected", "RapidTaskRunning", "LoadedProgram" }.Select(n => V(state, n)));
                    Assert.Equal(new[] { "MainProgram.pgf" }, Items(state, "Programs"));
                    // Modules lists file names with the .mod suffix, unlike LoadedModules, which
                    // later lists module names without it.
                    Assert.Equal(new[] { "MainModule.mod", "Utility.mod" }, Items(state, "Modules"));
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
            // With no names no virtual system exists, so the service keeps its disconnected
            // defaults.
            Systems.Make();
            using (HostSession host = new HostSession(Manifest))
            {
                foreach (XElement state in new[] { host.Xml("/tallador Get"), host.Xml("/tallador HttpGet").Element("State") })
                    Assert.Equal(new[] { "false", "Unknown" }, new[] { V(state, "Connected"), V(state, "SystemName") });
                // GetSystemInfo falls back to the same "Unknown" name.
                Assert.Equal("Unknown", V(host.Xml("/tallador GetSystemInfo"), "Name"));
            }
        }

        [Fact]
        public void Get_UsesTheConfiguredSystem()
        {
            // Two systems exist; the test expects Other, the name in the partner state file, to be
            // chosen over AAA.
            string folder = Systems.Make("AAA", "Other");
            string manifest = Path.Combine(folder, "tallador.manifest.xml");
            // The manifest names the service by its contract and gives it a StateService partner,
            // state.xml, written into the same folder on the next line.
            File.WriteAllText(manifest, "<Manifest><Service contract=\"http://schemas.dravevio.com/robotics/acpm/tallador.html\"><Partner name=\"StateService\" service=\"state.xml\" /></Service></Manifest>");
            File.WriteAllText(Path.Combine(folder, "state.xml"), "<ControllerState><SystemName>Other</SystemName></ControllerState>");
            using (HostSession host = new HostSession(manifest))
            {
                XElement state = host.Xml("/tallador Get");
                Assert.Equal("Other", V(state, "SystemName"));
                // Path follows the chosen system, not AAA.
                Assert.Equal(Path.Combine(folder, "Other"), V(state, "Path"));
            }
        }

        [Fact]
        public void Get_FindsTheConfiguredSystemOnceItIsThere()
        {
            string folder = Systems.Make("AAA");
            string manifest = Path.Combine(folder, "tallador.manifest.xml");
            File.WriteAllText(manifest, "<Manifest><Service contract=\"http://schemas.dravevio.com/robotics/acpm/tallador.html\"><Partner name=\"StateService\" service=\"state.xml\" /></Service></Manifest>");
            File.WriteAllText(Path.Combine(folder, "state.xml"), "<ControllerState><SystemName>Other</SystemName></ControllerState>");
            using (HostSession host = new HostSession(manifest))
            {
                // Only AAA exists, so the configured Other is not found and Get reports the
                // disconnected defaults; each host.Xml call sends a fresh Get.
                Assert.Equal(new[] { "false", "Unknown" }, new[] { "Connected", "SystemName" }.Select(n => V(host.Xml("/tallador Get"), n)));
                // Other now appears while the host keeps running, and the next Get must find it,
                // so the service does not fix its system at start-up.
                Systems.Make("AAA", "Other");
                Assert.Equal("Other", V(host.Xml("/tallador Get"), "SystemName"));
            }
        }

        [Fact]
        public void SignalValue_RawSerializesAsXml()
        {
            // XmlSerializer needs a public parameterless constructor, and Raw must be a public
            // read/write member, or it comes back as its default instead of 5.
            XmlSerializer serializer = new XmlSerializer(typeof(GroupSignalValue));
            StringWriter text = new StringWriter();
            serializer.Serialize(text, new GroupSignalValue(5, "G"));
            Assert.Equal(5, ((GroupSignalValue)serializer.Deserialize(new StringReader(text.ToString()))).Raw);
        }

        [Fact]
        public void GetSystemInfo_GivesIdNameAndAddress()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                XElement info = host.Xml("/tallador GetSystemInfo");
                // The Id must equal the SystemId that NetworkScanner reports for the single
                // controller, so both read the same virtual system.
                Assert.Equal(new NetworkScanner().GetControllers()[0].SystemId.ToString(), V(info, "Id"));
                Assert.Equal("SystemV140", V(info, "Name"));
                Assert.Equal("127.0.0.1", V(info, "IPAddress"));
            }
        }

        [Fact]
        public void LoadRapid_LoadsAListedProgramIntoTheTask_AndFaultsOnAnUnlistedName()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                // An unlisted name faults and leaves the task with no loaded modules.
                Assert.StartsWith("Fault:", host.Run("/tallador LoadRapid <RapidNameRef><Name>Missing.pgf</Name></RapidNameRef>"));
                Assert.Empty(Items(host.Xml("/tallador Get"), "LoadedModules"));

                Assert.StartsWith("<", host.Run(LoadProgram));
                XElement state = host.Xml("/tallador Get");
                Assert.Equal("MainProgram.pgf", V(state, "LoadedProgram"));
                // Loading the program loads its module, listed by module name without the .mod
                // suffix.
                Assert.Equal(new[] { "MainModule" }, Items(state, "LoadedModules"));

                // A module joins the program's modules; the loaded program stays.
                Assert.StartsWith("<", host.Run("/tallador LoadRapid <RapidNameRef><Name>Utility.mod</Name></RapidNameRef>"));
                state = host.Xml("/tallador Get");
                Assert.Equal("MainProgram.pgf", V(state, "LoadedProgram"));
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
                // Order matters: start first, then stop, and RapidTaskRunning must follow each
                // call.
                foreach (string start in new[] { "true", "false" })
                {
                    Assert.StartsWith("<", host.Run(StartStop(start)));
                    Assert.Equal(start, V(host.Xml("/tallador Get"), "RapidTaskRunning"));
                }

                // Only success is checked; the reply carries no value to compare.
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
                // Names come back in the order IsValid, Counter.
                Assert.Equal(new[] { "IsValid", "Counter" }, Items(list, "Items"));
                // Utility is among the system's modules but is not loaded in this test, and
                // listing its data faults.
                Assert.StartsWith("Fault:", host.Run("/tallador ListRapidData <RapidModuleNameRef><Name>Utility</Name></RapidModuleNameRef>"));

                // Counter starts at "0"; after SetCounter("7") the same GetRapidData reads "7".
                Assert.Equal("0", V(host.Xml(GetCounter), "Value"));
                Assert.StartsWith("<", host.Run(SetCounter("7")));
                Assert.Equal("7", V(host.Xml(GetCounter), "Value"));
            }
        }

        [Fact]
        public void GetActiveMechanicalUnit_IsRob1()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                XElement unit = host.Xml("/tallador GetActiveMechanicalUnit");
                // NoOfAxes is compared as the text "6", since V returns strings.
                Assert.Equal(new[] { "ROB_1", "6", "tool0", "wobj0" }, new[] { "Name", "NoOfAxes", "Tool", "WorkObject" }.Select(n => V(unit, n)));
            }
        }

        [Fact]
        public void DigitalSignal_GetSet()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                const string get = "/tallador GetDigitalSignal <DigitalSignalNameRef><Name>AcpmOutput</Name></DigitalSignalNameRef>";
                // AcpmOutput starts false; after the set, the reply also echoes the signal name.
                Assert.Equal("false", V(host.Xml(get), "Value"));
                Assert.StartsWith("<", host.Run(SetOutput("true")));
                XElement value = host.Xml(get);
                Assert.Equal(new[] { "AcpmOutput", "true" }, new[] { V(value, "Name"), V(value, "Value") });
            }
        }

        [Fact]
        public void SubscribeDigitalSignal_NotifiesOnceWithTheNewValue_AndFaultsOnAnUnknownSignal()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                // The {0} slot takes the signal name through string.Format.
                const string subscribe = "/tallador SubscribeDigitalSignal <DigitalSignalSubscriptionRequest><Signals><string>{0}</string></Signals></DigitalSignalSubscriptionRequest>";
                // An unknown signal faults.
                Assert.StartsWith("Fault:", host.Run(string.Format(subscribe, "Nope")));
                Assert.StartsWith("<", host.Run(string.Format(subscribe, "AcpmOutput")));
                host.Run(SetOutput("true"));
                // Exactly one SetDigitalSignal notification carries the signal name and its new
                // value; the null after the wait shows that no second one follows.
                Next(host, "SetDigitalSignal", "AcpmOutput", "true");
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
                // The notification's Name is the data name alone, Counter, without its module.
                Next(host, "SetRapidData", "Counter", "3");
                Assert.Null(host.Next(500));
            }
        }

        [Fact]
        public void Subscribe_NotifiesUpdates_AndValueChangesOfAddedSubscriptions()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                // The generic subscription reports each operation under its own name, read back
                // here in the order sent.
                Assert.StartsWith("<", host.Run("/tallador Subscribe"));
                host.Run(LoadProgram);
                // The LoadRapid notification echoes the requested program name.
                Assert.Equal("MainProgram.pgf", V(Next(host, "LoadRapid"), "Name"));
                foreach (string start in new[] { "true", "false" })
                {
                    host.Run(StartStop(start));
                    // The StartStopRapidTask notification echoes the Start value sent, true and
                    // then false.
                    Assert.Equal(start, V(Next(host, "StartStopRapidTask"), "Start"));
                }

                host.Run("/tallador ResetProgramPointer");
                Next(host, "ResetProgramPointer");

                // Before a subscription is added, value changes reach no generic subscriber.
                host.Run(SetOutput("true"));
                host.Run(SetCounter("1"));
                // Neither set produced a notification.
                Assert.Null(host.Next(500));

                // Added twice, the signal is still watched once.
                for (int i = 0; i < 2; i++)
                {
                    host.Run(AddOutput);
                    // Each add is itself notified, so two adds give two notifications to read.
                    Next(host, "AddDigitalSignalSubscription");
                }

                host.Run(SetOutput("false"));
                // False differs from the true set earlier, so the change is reported, once.
                Next(host, "SetDigitalSignal", "AcpmOutput", "false");
                host.Run("/tallador AddRapidSubscription <RapidDataNameRef>" + Counter + "</RapidDataNameRef>");
                Next(host, "AddRapidSubscription");
                host.Run(SetCounter("2"));
                Next(host, "SetRapidData", "Counter", "2");
                // No notification arrives beyond the ones read above.
                Assert.Null(host.Next(500));
                // Entries take the forms "IO/<signal>" and "Rapid/<module>/<name>", and the signal
                // added twice appears once.
                Assert.Equal(new[] { "IO/AcpmOutput", "Rapid/MainModule/Counter" }, Items(host.Xml("/tallador Get"), "ActiveSubscriptions"));
            }
        }
    }
}
