/*
 * Tests for the /quarilia joint stream. Each test first makes its virtual systems, then starts a
 * host with the QuariLia manifest, drives the service with text commands, and reads
 * JointValuesEvent notifications from the session queue. The order matters: Systems.Make sets
 * VIRTUAL_SYSTEMS before the host starts, and Connect comes before Subscribe, so the stream is
 * bound to a system before notifications are expected. The test thread calls
 * VirtualSystem.SetJointAngles by system name, either to set known angles or to keep changing axis
 * 6 while notifications are counted.
 */
namespace Robotics.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using DRAVEVIO.Robotics.Controllers;
    using Xunit;

    /// <summary>The joint stream service, /quarilia, as the host starts it.</summary>
    public class JointStreamTests
    {
        /// <summary>
        /// The path is relative, so HostSession resolves it against the project root.
        /// </summary>
        private const string Manifest = "QuariLia/QuariLia.manifest.xml";

        private static string ConnectTo(HostSession host, string system)
        {
            // A null system sends an empty ConnectRequest. The nameless-connect test expects that
            // to bind Alpha, the first system by name. The name is pasted into the XML as it is.
            return host.Run("/quarilia Connect <ConnectRequest>" + (system == null ? "" : "<SystemName>" + system + "</SystemName>") + "</ConnectRequest>");
        }

        /// <summary>The joint values of the next JointValuesEvent notification.</summary>
        private static float[] NextJoints(HostSession host)
        {
            // Next waits up to three seconds. A null result means no notification arrived in that
            // time, and the test fails here.
            string line = host.Next();
            Assert.NotNull(line);
            Assert.StartsWith("Notification JointValuesEvent: ", line);
            // The first ": " in the line is the one right after the event name, so skipping two
            // characters past it leaves only the XML body.
            XElement body = XElement.Parse(line.Substring(line.IndexOf(": ") + 2));
            // The values are read in document order, which is axis order. The invariant culture
            // makes "11.5" parse the same on any machine culture.
            return body.Element("Joints").Element("Values").Elements().Select(e => float.Parse(e.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Jogs axis 6 far faster than the stream ticks, so each tick carries its own value, and
        /// checks how many notifications each whole tick gave (runs of equal values).
        /// </summary>
        private static void AssertNotificationsPerTick(HostSession host, int expected)
        {
            bool stop = false;
            Thread jog = new Thread(delegate()
            {
                // Axis 6 starts at 1000 and rises by one about every 2 ms. These integers are
                // exact as floats, so exact equality below tells one sample from the next.
                for (int n = 1000; !Volatile.Read(ref stop); n++)
                {
                    VirtualSystem.SetJointAngles("SystemV140", new double[] { 11.5, -22.25, 33, 44.75, -55.5, n });
                    Thread.Sleep(2);
                }
            });
            jog.Start();
            // The jog thread runs for a while before sampling begins, so the first samples already
            // see changing values.
            Thread.Sleep(300);
            List<float> axis6 = new List<float>();
            // Sampling lasts 1.5 s. Each NextJoints call can still wait up to three seconds, so
            // the loop may overrun the window a little.
            DateTime end = DateTime.UtcNow.AddSeconds(1.5);
            while (DateTime.UtcNow < end)
                axis6.Add(NextJoints(host)[5]);
            // The volatile write pairs with the volatile read in the jog loop, so the thread sees
            // the flag and exits before Join returns.
            Volatile.Write(ref stop, true);
            jog.Join();

            // The samples are run-length encoded. For example, samples 1005, 1005, 1006, 1006,
            // 1007 give runs 2, 2, 1. With two subscribers, each tick appears twice in a row.
            List<int> runs = new List<int>();
            for (int i = 0; i < axis6.Count; i++)
            {
                if (i > 0 && axis6[i] == axis6[i - 1])
                    runs[runs.Count - 1]++;
                else
                    runs.Add(1);
            }

            // The first and last runs may be cut by the window.
            List<int> whole = runs.Skip(1).Take(runs.Count - 2).ToList();
            // At least five inner runs are needed, which means seven runs in all. If the stream
            // were bound to a system whose axis 6 never changes, all the samples would form one
            // run, and this check would fail.
            Assert.True(whole.Count >= 5, "too few stream ticks: " + string.Join(",", runs));
            Assert.Equal(Enumerable.Repeat(expected, whole.Count), whole);
        }

        /// <summary>Alpha (first by name) at 1 degree on every axis, SystemV140 at 2.</summary>
        private static void TwoSystems()
        {
            // Alpha sorts before SystemV140, so Alpha is the first system by name.
            Systems.Make("Alpha", "SystemV140");
            // The two systems get different angles, so joint 1 of a notification (1 or 2) shows
            // which system the stream is bound to.
            VirtualSystem.SetJointAngles("Alpha", new double[] { 1, 1, 1, 1, 1, 1 });
            VirtualSystem.SetJointAngles("SystemV140", new double[] { 2, 2, 2, 2, 2, 2 });
        }

        [Fact]
        public void Connect_BindsNamedSystemWithRob1()
        {
            TwoSystems();
            using (HostSession host = new HostSession(Manifest))
            {
                // A successful reply is XML, and a failure starts with "Fault:", so the first
                // character tells the two apart.
                Assert.StartsWith("<", ConnectTo(host, "SystemV140"));
                XElement state = host.Xml("/quarilia Get");
                Assert.Equal("SystemV140", (string)state.Element("SystemName"));
                Assert.Equal("ROB_1", (string)state.Element("MechanicalUnit"));
                Assert.StartsWith("<", host.Run("/quarilia Subscribe"));
                // A value of 2 shows that the stream reads SystemV140 and not Alpha.
                Assert.Equal(2f, NextJoints(host)[0]);
            }
        }

        [Fact]
        public void Connect_UnknownSystemFaults_NoNameTakesFirstSystem()
        {
            TwoSystems();
            using (HostSession host = new HostSession(Manifest))
            {
                // The failed connect must not stop a later connect on the same session.
                Assert.StartsWith("Fault:", ConnectTo(host, "NoSuchSystem"));
                Assert.StartsWith("<", ConnectTo(host, null));
                Assert.StartsWith("<", host.Run("/quarilia Subscribe"));
                // A value of 1 is Alpha's, which shows that a nameless connect picks the first
                // system.
                Assert.Equal(1f, NextJoints(host)[0]);
            }
        }

        [Fact]
        public void Connect_Again_RebindsWithOneNotificationPerTick()
        {
            Systems.Make("Alpha", "SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                // Connecting twice must move the stream to the second system and leave only one
                // stream. Notification runs of 1 rule out a leftover stream on Alpha, which would
                // add a second notification per tick.
                Assert.StartsWith("<", ConnectTo(host, "Alpha"));
                Assert.StartsWith("<", ConnectTo(host, "SystemV140"));
                Assert.StartsWith("<", host.Run("/quarilia Subscribe"));
                AssertNotificationsPerTick(host, 1);
            }
        }

        [Fact]
        public void Subscribe_SendsSixJointsInAxisOrder_EachSubscriberOncePerTick()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                // The angles are set before connecting. Each value is exactly representable as a
                // float, so exact float equality holds below.
                VirtualSystem.SetJointAngles("SystemV140", new double[] { 11.5, -22.25, 33, 44.75, -55.5, 66 });
                Assert.StartsWith("<", ConnectTo(host, "SystemV140"));
                Assert.StartsWith("<", host.Run("/quarilia Subscribe"));
                Assert.Equal(new float[] { 11.5f, -22.25f, 33f, 44.75f, -55.5f, 66f }, NextJoints(host));

                // A second subscriber: each stream tick reaches each subscriber once.
                Assert.StartsWith("<", host.Run("/quarilia Subscribe"));
                // Two subscriptions on one session mean each tick puts two equal notifications in
                // the queue.
                AssertNotificationsPerTick(host, 2);
            }
        }

        [Fact]
        public void Replace_ThenGetReturnsTheReplacedState()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                // The replaced state names a system that was never made and no Connect follows, so
                // Get only shows that the stored state was replaced.
                Assert.StartsWith("<", host.Run("/quarilia Replace <QuariLiaState><MechanicalUnit>ROB_2</MechanicalUnit><SystemName>Other</SystemName></QuariLiaState>"));
                XElement state = host.Xml("/quarilia Get");
                Assert.Equal("Other", (string)state.Element("SystemName"));
                Assert.Equal("ROB_2", (string)state.Element("MechanicalUnit"));
            }
        }

        [Fact]
        public void Drop_StopsTheStream()
        {
            Systems.Make("SystemV140");
            using (HostSession host = new HostSession(Manifest))
            {
                Assert.StartsWith("<", ConnectTo(host, "SystemV140"));
                Assert.StartsWith("<", host.Run("/quarilia Subscribe"));
                // One notification is taken to confirm that the stream was running before the
                // drop.
                NextJoints(host);
                Assert.StartsWith("<", host.Run("/quarilia DsspDefaultDrop"));
                // Waiting and then draining the queue throws away any notifications sent before or
                // while the drop took effect.
                Thread.Sleep(300);
                string line;
                while (host.Notifications.TryTake(out line))
                {
                }

                // No notification may arrive during a further second after the drop.
                Assert.Null(host.Next(1000));
            }
        }
    }
}
