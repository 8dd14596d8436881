/*
 * Test helpers that start a DssHost from manifest files, send it text commands and collect its
 * notification lines, plus virtual controller systems copied into a temporary folder. A
 * HostSession loads each manifest in order. It gives commands to the host and returns the reply
 * text. Lines the host reports that start with "Notification " go into a blocking queue, which
 * Next reads with a timeout. Systems.Make must run before a session starts, because it sets the
 * VIRTUAL_SYSTEMS variable for the whole process, and each call replaces the folder set by the
 * call before it.
 */
namespace Robotics.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Xml.Linq;
    using Microsoft.Dss.Hosting;

    /// <summary>The DssHost as the program starts it: manifests loaded, commands carried, notifications kept.</summary>
    public sealed class HostSession : IDisposable
    {
        /// <summary>
        /// The host is owned by this session, and Dispose drops every service it started.
        /// </summary>
        private readonly DssHost _host;

        public HostSession(params string[] manifests)
        {
            // The callback may run on the host's threads, so it only adds to the thread-safe
            // queue. The property initializer for Notifications runs before this constructor body,
            // so the queue already exists when the first line arrives.
            _host = new DssHost(delegate(string line)
            {
                if (line.StartsWith("Notification "))
                    Notifications.Add(line);
            });
            try
            {
                // A relative manifest path is resolved against Root, so tests can name manifests
                // as paths inside the project.
                foreach (string manifest in manifests)
                    _host.Load(Path.IsPathRooted(manifest) ? manifest : Path.Combine(Root, manifest));
            }
            catch
            {
                // If a load fails, the services started by earlier manifests in the list are
                // dropped before the exception is rethrown, because a caller that gets the
                // exception has no session to dispose.
                _host.DropAll();
                throw;
            }
        }

        /// <summary>
        /// Every host line that starts with "Notification " is added here, and nothing else is.
        /// Next takes from it, and tests may also drain it directly.
        /// </summary>
        public BlockingCollection<string> Notifications { get; } = new BlockingCollection<string>();

        /// <summary>The project's root folder, the one that holds Robotics.sln.</summary>
        public static string Root
        {
            get
            {
                // The search starts at the test binaries' folder and walks up through its parents.
                // It stops at the first folder, the starting one included, that holds
                // Robotics.sln.
                DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "Robotics.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public string Run(string command)
        {
            return _host.Execute(command);
        }

        public XElement Xml(string command)
        {
            string reply = Run(command);
            // A reply that is not XML, such as one starting with "Fault:" or "Error:", fails here
            // with its text shown, rather than failing later as a parse exception.
            Xunit.Assert.StartsWith("<", reply);
            return XElement.Parse(reply);
        }

        /// <summary>The next notification, or null after the timeout.</summary>
        public string Next(int milliseconds = 3000)
        {
            string line;
            // TryTake blocks for up to the timeout and removes the line it returns, so each
            // notification is seen only once.
            return Notifications.TryTake(out line, milliseconds) ? line : null;
        }

        public void Dispose()
        {
            _host.DropAll();
        }
    }

    /// <summary>Virtual controller systems in a new temporary folder, which VIRTUAL_SYSTEMS names.</summary>
    public static class Systems
    {
        /// <summary>Copies the default system under each name given; returns the systems folder.</summary>
        public static string Make(params string[] names)
        {
            // The "N" format gives 32 hex digits with no hyphens, so every call makes a folder
            // name of its own.
            string folder = Path.Combine(Path.GetTempPath(), "systems-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Every name gets a full copy of the same stub system tree. If a name is given twice,
            // the second copy fails, because CopyTo does not overwrite files.
            foreach (string name in names)
                Copy(new DirectoryInfo(Path.Combine(HostSession.Root, "stubs", "Systems", "SystemV140")), Path.Combine(folder, name));
            Environment.SetEnvironmentVariable("VIRTUAL_SYSTEMS", folder);
            return folder;
        }

        private static void Copy(DirectoryInfo from, string to)
        {
            Directory.CreateDirectory(to);
            // Files are copied first and then each subfolder is copied recursively, so the whole
            // tree is reproduced under the new name.
            foreach (FileInfo file in from.GetFiles())
                file.CopyTo(Path.Combine(to, file.Name));
            foreach (DirectoryInfo sub in from.GetDirectories())
                Copy(sub, Path.Combine(to, sub.Name));
        }
    }
}
