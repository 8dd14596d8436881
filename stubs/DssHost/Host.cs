// Plain stand-in for the DSS host program: starts the services of one or more manifests, then
// carries commands from standard input to them and prints their replies and notifications.
// Not the real host.
namespace Microsoft.Dss.Hosting
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Linq;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core;
    using Microsoft.Dss.ServiceModel.Dssp;
    using Microsoft.Dss.ServiceModel.DsspServiceBase;
    using W3C.Soap;

    public class DssHost
    {
        private readonly Action<string> _print;

        public DssHost(Action<string> print)
        {
            _print = print;
        }

        public static void Main(string[] args)
        {
            DssHost host = new DssHost(delegate(string line)
            {
                lock (Console.Out)
                    Console.WriteLine(line);
            });
            foreach (string arg in args)
            {
                if (arg.StartsWith("/m:", StringComparison.OrdinalIgnoreCase))
                    host.Load(arg.Substring(3));
            }

            // A reader of its own: Console.ReadLine would hold back the notifications printed meanwhile.
            using (StreamReader input = new StreamReader(Console.OpenStandardInput()))
            {
                string command;
                while ((command = input.ReadLine()) != null)
                {
                    if (command.Trim().Length > 0)
                        host.Execute(command);
                }
            }

            host.DropAll();
        }

        /// <summary>
        /// Starts the services of a manifest, in order: each
        /// <c>&lt;Service contract="..."&gt;</c> with its partners,
        /// <c>&lt;Partner name="..." service="..." /&gt;</c>; the partner named StateService is
        /// its initial state file, a path relative to the manifest.
        /// </summary>
        public void Load(string manifest)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(manifest));
            foreach (XElement service in XElement.Load(manifest).Elements("Service"))
            {
                string state = null;
                List<PartnerType> partners = new List<PartnerType>();
                foreach (XElement partner in service.Elements("Partner"))
                {
                    string name = (string)partner.Attribute("name");
                    string uri = (string)partner.Attribute("service");
                    if (name == "StateService")
                    {
                        state = Path.Combine(folder, uri);
                        continue;
                    }

                    PartnerType entry = new PartnerType();
                    entry.Name = name;
                    entry.Service = uri;
                    entry.Contract = (string)partner.Attribute("contract");
                    partners.Add(entry);
                }

                DsspServiceBase started = ServiceDirectory.Create((string)service.Attribute("contract"), state, partners);
                _print("Started " + started.ServiceInfo.Service);
            }
        }

        /// <summary>
        /// Runs one command, <c>&lt;service path&gt; &lt;operation&gt; [&lt;body XML&gt;]</c>,
        /// prints the reply and returns it: the body as XML, or <c>Fault: reason</c>.
        /// </summary>
        public string Execute(string command)
        {
            string[] words = command.Trim().Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string reply;
            try
            {
                reply = Send(words[0], words.Length > 1 ? words[1] : "Get", words.Length > 2 ? words[2] : null);
            }
            catch (Exception e)
            {
                reply = "Error: " + e.Message;
            }

            _print(reply);
            return reply;
        }

        private string Send(string path, string operation, string body)
        {
            DsspServiceBase service = ServiceDirectory.Find(path);
            if (service == null)
                throw new ArgumentException("no service at " + path);
            Type type = null;
            foreach (IPort port in service.MainPort.Ports)
            {
                Type candidate = port.GetType().GetGenericArguments()[0];
                if (candidate.Name == operation)
                    type = candidate;
            }

            if (type == null)
                throw new ArgumentException(path + " has no operation " + operation);
            DsspOperation op = (DsspOperation)Activator.CreateInstance(type);
            Type bodyType = type.GetProperty("Body").PropertyType;
            if (body != null)
                type.GetProperty("Body").SetValue(op, DataXml.Read(bodyType, body), null);
            else if (op.BodyObject == null)
                type.GetProperty("Body").SetValue(op, Activator.CreateInstance(bodyType), null);
            ISubscribe subscribe = op as ISubscribe;
            if (subscribe != null)
                subscribe.NotificationPort = new PrintingPort(_print, NotificationOperation(type));
            service.MainPort.PostUnknownType(op);

            object response = Dispatcher.Receive((IPortSet)op.ResponsePortObject, TimeSpan.FromSeconds(60));
            if (response == null)
                return "Timeout";
            Fault fault = response as Fault;
            return fault != null ? "Fault: " + fault.Reason : DataXml.Write(response);
        }

        /// <summary>The operation a subscription's notification port takes (Port&lt;T&gt;: T), or null.</summary>
        private static Type NotificationOperation(Type subscribe)
        {
            for (Type t = subscribe; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Subscribe<,,>))
                {
                    Type port = t.GetGenericArguments()[2];
                    return port.IsGenericType ? port.GetGenericArguments()[0] : null;
                }
            }

            return null;
        }

        /// <summary>Drops every running service, last started first.</summary>
        public void DropAll()
        {
            DsspServiceBase[] services = ServiceDirectory.Services;
            for (int i = services.Length - 1; i >= 0; i--)
            {
                // A service may have dropped another on its way out.
                if (Array.IndexOf(ServiceDirectory.Services, services[i]) < 0)
                    continue;
                DsspDefaultDrop drop = new DsspDefaultDrop();
                services[i].MainPort.PostUnknownType(drop);
                Dispatcher.Receive(drop.ResponsePort, TimeSpan.FromSeconds(10));
            }

            ServiceDirectory.Clear();
        }

        /// <summary>A subscriber's notification port: prints each notification as it arrives.</summary>
        private class PrintingPort : IPort
        {
            private readonly Action<string> _print;
            private readonly Type _operation;

            public PrintingPort(Action<string> print, Type operation)
            {
                _print = print;
                _operation = operation;
            }

            /// <summary>A body comes as the operation of the subscription's notification port.</summary>
            public void PostUnknownType(object item)
            {
                DsspOperation op = item as DsspOperation;
                string name = op == null && _operation != null ? _operation.Name : item.GetType().Name;
                _print("Notification " + name + ": " + DataXml.Write(op != null ? op.BodyObject : item));
            }

            public bool TryPostUnknownType(object item)
            {
                PostUnknownType(item);
                return true;
            }
        }
    }
}
