// Plain stand-in for the DSS service base class and service directory: handlers found by their
// [ServiceHandler] attribute and run in the main port interleave, partners wired by contract and
// policy, initial state read from and saved to an XML file. Not the real runtime.
namespace Microsoft.Dss.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Loader;
    using System.Threading;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Dss.ServiceModel.Dssp;
    using Microsoft.Dss.ServiceModel.DsspServiceBase;
    using W3C.Soap;

    /// <summary>URIs of running services and of notification ports, and what they reach.</summary>
    public static class ServiceDirectory
    {
        private static readonly Dictionary<string, IPort> _ports = new Dictionary<string, IPort>();
        private static readonly List<DsspServiceBase> _services = new List<DsspServiceBase>();
        private static int _next;

        public static string Register(IPort port)
        {
            string uri = "dssp.tcp://localhost/notification/" + Interlocked.Increment(ref _next);
            lock (_ports)
                _ports[uri] = port;
            return uri;
        }

        public static IPort Lookup(string uri)
        {
            IPort port;
            lock (_ports)
                return uri != null && _ports.TryGetValue(uri, out port) ? port : null;
        }

        /// <summary>The running services, in the order they started.</summary>
        public static DsspServiceBase[] Services
        {
            get { lock (_services) return _services.ToArray(); }
        }

        public static DsspServiceBase Find(string path)
        {
            foreach (DsspServiceBase service in Services)
            {
                if (service.ServiceInfo.Service == path)
                    return service;
            }

            return null;
        }

        internal static void Add(DsspServiceBase service)
        {
            lock (_services)
                _services.Add(service);
            lock (_ports)
                _ports[service.ServiceInfo.Service] = service.MainPort;
        }

        internal static void Remove(DsspServiceBase service)
        {
            lock (_services)
                _services.Remove(service);
        }

        /// <summary>Forgets every service, as a new host would start.</summary>
        public static void Clear()
        {
            lock (_services)
                _services.Clear();
        }

        /// <summary>
        /// Creates and starts a service by its contract: its partners first (by contract and
        /// creation policy), then its initial state (the given file, else its
        /// [InitialStatePartner] path), then Start.
        /// </summary>
        public static DsspServiceBase Create(string contract, string stateFile, List<PartnerType> partners)
        {
            Type type = FindServiceType(contract);
            if (type == null)
                throw new InvalidOperationException("No service implements contract " + contract);
            DsspServiceBase service = (DsspServiceBase)Activator.CreateInstance(type, new DsspServiceCreationPort());
            service.ServiceInfo.Contract = contract;
            if (partners != null)
                service.ServiceInfo.PartnerList.AddRange(partners);

            const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != typeof(DsspServiceBase); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    PartnerAttribute partner = (PartnerAttribute)Attribute.GetCustomAttribute(field, typeof(PartnerAttribute));
                    // A partner on the subscription manager contract is skipped here: nothing is
                    // created, the field keeps its own initializer, and PartnerList gets no entry
                    // for it. DSS instead starts a subscription manager service for such a
                    // partner.
                    if (partner != null && partner.Contract != Microsoft.Dss.Services.SubscriptionManager.Contract.Identifier)
                    {
                        DsspServiceBase other = Partner(partner);
                        if (other != null)
                            field.SetValue(service, other.MainPort);
                        PartnerType entry = new PartnerType();
                        entry.Name = partner.Name;
                        entry.Contract = partner.Contract;
                        entry.Service = other != null ? other.ServiceInfo.Service : null;
                        service.ServiceInfo.PartnerList.Add(entry);
                    }

                    InitialStatePartnerAttribute initial = (InitialStatePartnerAttribute)Attribute.GetCustomAttribute(field, typeof(InitialStatePartnerAttribute));
                    if (initial != null)
                    {
                        service.StateFile = Path.GetFullPath(stateFile ?? initial.ServiceUri);
                        if (File.Exists(service.StateFile))
                            field.SetValue(service, DataXml.Read(field.FieldType, File.ReadAllText(service.StateFile)));
                    }
                }
            }

            service.Begin();
            return service;
        }

        private static DsspServiceBase Partner(PartnerAttribute partner)
        {
            Type type = FindServiceType(partner.Contract);
            foreach (DsspServiceBase running in Services)
            {
                if (running.ServiceInfo.Contract == partner.Contract
                    && (partner.CreationPolicy != PartnerCreationPolicy.CreateAlways || !running.AllowsMultipleInstances))
                    return running;
            }

            if (partner.CreationPolicy == PartnerCreationPolicy.UseExisting || type == null)
                return null;
            return Create(partner.Contract, null, null);
        }

        private static Dictionary<string, Type> _contracts;

        private static Type FindServiceType(string contract)
        {
            lock (_ports)
            {
                if (_contracts == null)
                {
                    _contracts = new Dictionary<string, Type>();
                    foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                    {
                        Type[] types;
                        try
                        {
                            Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(file);
                            types = assembly.GetTypes();
                        }
                        catch (ReflectionTypeLoadException e)
                        {
                            types = e.Types;
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        foreach (Type t in types)
                        {
                            ContractAttribute attribute = t == null ? null : (ContractAttribute)Attribute.GetCustomAttribute(t, typeof(ContractAttribute), false);
                            if (attribute != null && typeof(DsspServiceBase).IsAssignableFrom(t))
                                _contracts[attribute.Identifier] = t;
                        }
                    }
                }

                Type type;
                return _contracts.TryGetValue(contract ?? string.Empty, out type) ? type : null;
            }
        }
    }
}

namespace Microsoft.Dss.ServiceModel.Dssp
{
    using System.Collections.Generic;
    using Microsoft.Dss.Core.Attributes;

    [DataContract]
    public class PartnerType
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Contract { get; set; }

        [DataMember]
        public string Service { get; set; }
    }

    [DataContract]
    public class ServiceInfoType
    {
        public ServiceInfoType()
        {
            PartnerList = new List<PartnerType>();
        }

        [DataMember]
        public string Contract { get; set; }

        [DataMember]
        public string Service { get; set; }

        [DataMember]
        public List<PartnerType> PartnerList { get; set; }
    }
}

namespace Microsoft.Dss.ServiceModel.DsspServiceBase
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Dss.ServiceModel.Dssp;
    using Microsoft.Dss.Services.SubscriptionManager;
    using W3C.Soap;

    public abstract class DsspServiceBase
    {
        private IPortSet _mainPort;
        private bool _started;

        static DsspServiceBase()
        {
            // An exception while an operation is handled becomes a Fault on its response port.
            Dispatcher.Faulted = delegate(object item, Exception e)
            {
                DsspOperation op = item as DsspOperation;
                if (op != null && op.ResponsePortObject != null)
                    op.ResponsePortObject.PostUnknownType(Fault.FromException(e));
                else
                    Console.Error.WriteLine("Unhandled: " + e);
            };

            // A failed Debug.Assert is logged and the service goes on, as in a release build.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new AssertLogger());
        }

        protected DsspServiceBase(DsspServiceCreationPort creationPort)
        {
            ServiceInfo = new ServiceInfoType();
            MainPortInterleave = new Interleave(new TeardownReceiverGroup(), new ExclusiveReceiverGroup(), new ConcurrentReceiverGroup());
        }

        public ServiceInfoType ServiceInfo { get; private set; }

        protected Interleave MainPortInterleave { get; private set; }

        /// <summary>Where SaveState writes the state: the file the initial state came from.</summary>
        public string StateFile { get; internal set; }

        public IPortSet MainPort
        {
            get { return _mainPort; }
        }

        internal bool AllowsMultipleInstances { get; private set; }

        /// <summary>The services' log; the host writes it to standard error.</summary>
        public static Action<string> Log = delegate(string line) { Console.Error.WriteLine(line); };

        internal void Begin()
        {
            foreach (FieldInfo field in Fields())
            {
                ServicePortAttribute port = (ServicePortAttribute)Attribute.GetCustomAttribute(field, typeof(ServicePortAttribute));
                if (port != null)
                {
                    _mainPort = (IPortSet)field.GetValue(this);
                    AllowsMultipleInstances = port.AllowMultipleInstances;
                    int count = 1;
                    while (ServiceDirectory.Find(count == 1 ? port.Path : port.Path + "/" + count) != null)
                        count++;
                    ServiceInfo.Service = count == 1 ? port.Path : port.Path + "/" + count;
                }
            }

            ServiceDirectory.Add(this);
            Start();
        }

        private IEnumerable<FieldInfo> Fields()
        {
            for (Type t = GetType(); t != typeof(DsspServiceBase); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
            }
        }

        /// <summary>Opens the main port: the [ServiceHandler] methods join the main port interleave.</summary>
        protected virtual void Start()
        {
            if (_started)
                return;
            _started = true;
            List<ReceiverTask> teardown = new List<ReceiverTask>();
            List<ReceiverTask> exclusive = new List<ReceiverTask>();
            List<ReceiverTask> concurrent = new List<ReceiverTask>();
            HashSet<Type> handled = new HashSet<Type>();
            for (Type t = GetType(); t != typeof(DsspServiceBase); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    ServiceHandlerAttribute attribute = (ServiceHandlerAttribute)Attribute.GetCustomAttribute(method, typeof(ServiceHandlerAttribute));
                    if (attribute == null || method.GetParameters().Length != 1)
                        continue;
                    Type operation = method.GetParameters()[0].ParameterType;
                    IPort port = PortFor(operation);
                    if (port == null || !handled.Add(operation))
                        continue;
                    ReceiverTask receiver = CreateReceiver(attribute.Behavior != ServiceHandlerBehavior.Teardown, port, operation, method);
                    (attribute.Behavior == ServiceHandlerBehavior.Teardown ? teardown
                        : attribute.Behavior == ServiceHandlerBehavior.Exclusive ? exclusive : concurrent).Add(receiver);
                }
            }

            IPort drop = PortFor(typeof(DsspDefaultDrop));
            if (drop != null && handled.Add(typeof(DsspDefaultDrop)))
                teardown.Add(Arbiter.Receive<DsspDefaultDrop>(false, (Port<DsspDefaultDrop>)drop, DefaultDropHandler));
            IPort lookup = PortFor(typeof(DsspDefaultLookup));
            if (lookup != null && handled.Add(typeof(DsspDefaultLookup)))
                concurrent.Add(Arbiter.Receive<DsspDefaultLookup>(true, (Port<DsspDefaultLookup>)lookup, DefaultLookupHandler));

            MainPortInterleave.CombineWith(new Interleave(
                new TeardownReceiverGroup(teardown.ToArray()),
                new ExclusiveReceiverGroup(exclusive.ToArray()),
                new ConcurrentReceiverGroup(concurrent.ToArray())));
            Arbiter.Activate(MainPortInterleave);
        }

        private IPort PortFor(Type operation)
        {
            foreach (IPort port in _mainPort.Ports)
            {
                if (port.GetType().GetGenericArguments()[0] == operation)
                    return port;
            }

            return null;
        }

        private ReceiverTask CreateReceiver(bool persist, IPort port, Type operation, MethodInfo method)
        {
            bool iterator = method.ReturnType == typeof(IEnumerator<ITask>);
            Type handlerType = (iterator ? typeof(IteratorHandler<>) : typeof(Handler<>)).MakeGenericType(operation);
            Delegate handler = Delegate.CreateDelegate(handlerType, this, method);
            MethodInfo receive = typeof(Arbiter).GetMethod(iterator ? "ReceiveWithIterator" : "Receive").MakeGenericMethod(operation);
            return (ReceiverTask)receive.Invoke(null, new object[] { persist, port, handler });
        }

        protected void Activate(params ITask[] tasks)
        {
            Arbiter.Activate(tasks);
        }

        protected void SpawnIterator<T>(T value, IteratorHandler<T> handler)
        {
            Dispatcher.Run(delegate() { return handler(value); }, value, null);
        }

        protected void SpawnIterator<T0, T1>(T0 value0, T1 value1, IteratorHandler<T0, T1> handler)
        {
            Dispatcher.Run(delegate() { return handler(value0, value1); }, value0, null);
        }

        protected void SpawnIterator<T0, T1, T2>(T0 value0, T1 value1, T2 value2, IteratorHandler<T0, T1, T2> handler)
        {
            Dispatcher.Run(delegate() { return handler(value0, value1, value2); }, value0, null);
        }

        public void DefaultDropHandler(DsspDefaultDrop drop)
        {
            Stop();
            drop.ResponsePort.Post(DefaultDropResponseType.Instance);
        }

        private void DefaultLookupHandler(DsspDefaultLookup lookup)
        {
            LookupResponse response = new LookupResponse();
            response.Service = ServiceInfo.Service;
            response.Contract = ServiceInfo.Contract;
            lookup.ResponsePort.Post(response);
        }

        /// <summary>Ends the service: its main port takes no more operations.</summary>
        protected virtual void Stop()
        {
            MainPortInterleave.Disarm();
            ServiceDirectory.Remove(this);
        }

        protected void LogInfo(string message)
        {
            Log("INFO " + ServiceInfo.Service + ": " + message);
        }

        protected void LogError(string message)
        {
            Log("ERROR " + ServiceInfo.Service + ": " + message);
        }

        protected void LogError(object category, string message, object detail)
        {
            Log("ERROR " + ServiceInfo.Service + ": " + message + " " + detail);
        }

        /// <summary>Writes the state as XML to the service's state file.</summary>
        protected PortSet<DefaultReplaceResponseType, Fault> SaveState(object state)
        {
            PortSet<DefaultReplaceResponseType, Fault> result = new PortSet<DefaultReplaceResponseType, Fault>();
            try
            {
                string directory = Path.GetDirectoryName(StateFile);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(StateFile, DataXml.Write(state));
                result.Post(DefaultReplaceResponseType.Instance);
            }
            catch (Exception e)
            {
                result.Post(Fault.FromException(e));
            }

            return result;
        }

        protected void SendNotification<T>(SubscriptionManagerPort subscriptions, T operation)
        {
            subscriptions.Post(new Submit(operation, null, null));
        }

        /// <summary>Adds the subscriber to the manager; the manager's reply goes to the response port.</summary>
        protected SuccessFailurePort SubscribeHelper(SubscriptionManagerPort subscriptions, SubscribeRequestType request, IPort responsePort)
        {
            SuccessFailurePort result = new SuccessFailurePort();
            InsertSubscription insert = new InsertSubscription(new InsertSubscriptionMessage(request.Subscriber, request.Expiration, null));
            Activate(Arbiter.Choice(insert.ResponsePort,
                delegate(SubscribeResponseType response)
                {
                    responsePort.PostUnknownType(response);
                    result.Post(SuccessResult.Instance);
                },
                delegate(Fault fault)
                {
                    responsePort.PostUnknownType(fault);
                    result.Post(new InvalidOperationException(fault.Reason));
                }));
            subscriptions.Post(insert);
            return result;
        }

        private class AssertLogger : TraceListener
        {
            public override void Write(string message)
            {
                Log(message);
            }

            public override void WriteLine(string message)
            {
                Log(message);
            }

            public override void Fail(string message, string detailMessage)
            {
                Log("Assertion failed: " + message + " " + detailMessage);
            }
        }
    }
}
