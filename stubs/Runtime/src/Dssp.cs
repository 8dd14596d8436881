// Plain stand-in for the DSS protocol types: attributes, DSSP operations and bodies, the HTTP
// Get operation and the SOAP fault. Not the real runtime.
namespace Microsoft.Dss.Core.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public class ContractAttribute : Attribute
    {
        public ContractAttribute(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public class DataContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class DataMemberAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DataMemberConstructorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class)]
    public class ServicePortAttribute : Attribute
    {
        public ServicePortAttribute()
        {
        }

        public ServicePortAttribute(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public bool AllowMultipleInstances { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ServiceStateAttribute : Attribute
    {
    }

    /// <summary>
    /// Only three creation policies exist in this stub, where the real enum also has others such as
    /// UsePartnerListEntry.
    /// </summary>
    public enum PartnerCreationPolicy
    {
        UseExisting,
        UseExistingOrCreate,
        CreateAlways
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class PartnerAttribute : Attribute
    {
        public PartnerAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string Contract { get; set; }

        public PartnerCreationPolicy CreationPolicy { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class InitialStatePartnerAttribute : Attribute
    {
        public bool Optional { get; set; }

        public string ServiceUri { get; set; }
    }

    public enum ServiceHandlerBehavior
    {
        Concurrent,
        Exclusive,
        Teardown
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServiceHandlerAttribute : Attribute
    {
        public ServiceHandlerAttribute()
        {
        }

        public ServiceHandlerAttribute(ServiceHandlerBehavior behavior)
        {
            Behavior = behavior;
        }

        public ServiceHandlerBehavior Behavior { get; set; }
    }
}

namespace W3C.Soap
{
    using System;
    using Microsoft.Dss.Core.Attributes;

    [DataContract]
    public class Fault
    {
        /// <summary>
        /// Reason is a single string in this stub, where the real SOAP fault holds an array of
        /// reason texts.
        /// </summary>
        [DataMember]
        public string Reason { get; set; }

        public static Fault FromException(Exception e)
        {
            Exception inner = e;
            while (inner is System.Reflection.TargetInvocationException && inner.InnerException != null)
                inner = inner.InnerException;
            Fault fault = new Fault();
            fault.Reason = inner.Message;
            return fault;
        }

        public override string ToString()
        {
            return Reason;
        }
    }
}

namespace Microsoft.Dss.ServiceModel.Dssp
{
    using System;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core.Attributes;
    using W3C.Soap;

    /// <summary>A DSSP operation: a body and the port its reply goes to.</summary>
    public abstract class DsspOperation
    {
        public abstract object BodyObject { get; }

        public abstract IPort ResponsePortObject { get; }
    }

    public class DsspOperation<TBody, TResponse> : DsspOperation
        where TResponse : IPort, new()
    {
        /// <summary>An operation with a new body, where the body type has a public default constructor.</summary>
        public DsspOperation()
            : this(typeof(TBody).GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance<TBody>() : default(TBody), new TResponse())
        {
        }

        public DsspOperation(TBody body)
            : this(body, new TResponse())
        {
        }

        public DsspOperation(TBody body, TResponse responsePort)
        {
            Body = body;
            ResponsePort = responsePort;
        }

        public TBody Body { get; set; }

        public TResponse ResponsePort { get; set; }

        public override object BodyObject
        {
            get { return Body; }
        }

        public override IPort ResponsePortObject
        {
            get { return ResponsePort; }
        }
    }

    public class Get<TBody, TResponse> : DsspOperation<TBody, TResponse>
        where TResponse : IPort, new()
    {
        public Get()
        {
        }

        public Get(TBody body)
            : base(body)
        {
        }

        public Get(TBody body, TResponse responsePort)
            : base(body, responsePort)
        {
        }
    }

    public class Update<TBody, TResponse> : DsspOperation<TBody, TResponse>
        where TResponse : IPort, new()
    {
        public Update()
        {
        }

        public Update(TBody body)
            : base(body)
        {
        }

        public Update(TBody body, TResponse responsePort)
            : base(body, responsePort)
        {
        }
    }

    public class Replace<TBody, TResponse> : DsspOperation<TBody, TResponse>
        where TResponse : IPort, new()
    {
        public Replace()
        {
        }

        public Replace(TBody body)
            : base(body)
        {
        }

        public Replace(TBody body, TResponse responsePort)
            : base(body, responsePort)
        {
        }
    }

    public class Insert<TBody, TResponse> : DsspOperation<TBody, TResponse>
        where TResponse : IPort, new()
    {
        public Insert()
        {
        }

        public Insert(TBody body)
            : base(body)
        {
        }

        public Insert(TBody body, TResponse responsePort)
            : base(body, responsePort)
        {
        }
    }

    public class Delete<TBody, TResponse> : DsspOperation<TBody, TResponse>
        where TResponse : IPort, new()
    {
        public Delete()
        {
        }

        public Delete(TBody body)
            : base(body)
        {
        }

        public Delete(TBody body, TResponse responsePort)
            : base(body, responsePort)
        {
        }
    }

    /// <summary>An operation that carries a port for the notifications of a subscription.</summary>
    public interface ISubscribe
    {
        IPort NotificationPort { get; set; }
    }

    public class Subscribe<TBody, TResponse> : DsspOperation<TBody, TResponse>, ISubscribe
        where TResponse : IPort, new()
    {
        private IPort _notificationPort;

        public Subscribe()
        {
        }

        public Subscribe(TBody body)
            : base(body)
        {
        }

        public Subscribe(TBody body, TResponse responsePort)
            : base(body, responsePort)
        {
        }

        /// <summary>
        /// Setting the notification port gives it a subscriber URI, written into the body, that
        /// reaches it.
        /// </summary>
        public IPort NotificationPort
        {
            get
            {
                return _notificationPort;
            }

            set
            {
                _notificationPort = value;
                SubscribeRequestType request = Body as SubscribeRequestType;
                if (request != null && value != null)
                    request.Subscriber = Microsoft.Dss.Core.ServiceDirectory.Register(value);
            }
        }
    }

    public class Subscribe<TBody, TResponse, TNotification> : Subscribe<TBody, TResponse>
        where TResponse : IPort, new()
        where TNotification : IPort
    {
        public Subscribe()
        {
        }

        public Subscribe(TBody body)
            : base(body)
        {
        }

        public Subscribe(TBody body, TResponse responsePort)
            : base(body, responsePort)
        {
        }
    }

    [DataContract]
    public class GetRequestType
    {
    }

    [DataContract]
    public class LookupRequestType
    {
    }

    [DataContract]
    public class LookupResponse
    {
        [DataMember]
        public string Service { get; set; }

        [DataMember]
        public string Contract { get; set; }
    }

    [DataContract]
    public class DropRequestType
    {
    }

    [DataContract]
    public class DefaultDropResponseType
    {
        public static readonly DefaultDropResponseType Instance = new DefaultDropResponseType();
    }

    [DataContract]
    public class DefaultUpdateResponseType
    {
        public static readonly DefaultUpdateResponseType Instance = new DefaultUpdateResponseType();
    }

    [DataContract]
    public class DefaultReplaceResponseType
    {
        public static readonly DefaultReplaceResponseType Instance = new DefaultReplaceResponseType();
    }

    [DataContract]
    public class DefaultInsertResponseType
    {
        public static readonly DefaultInsertResponseType Instance = new DefaultInsertResponseType();
    }

    [DataContract]
    public class DefaultDeleteResponseType
    {
        public static readonly DefaultDeleteResponseType Instance = new DefaultDeleteResponseType();
    }

    [DataContract]
    public class SubscribeRequestType
    {
        [DataMember]
        public string Subscriber { get; set; }

        [DataMember]
        public int Expiration { get; set; }
    }

    [DataContract]
    public class SubscribeResponseType
    {
        [DataMember]
        public string Subscriber { get; set; }
    }

    public class DsspDefaultLookup : Get<LookupRequestType, PortSet<LookupResponse, Fault>>
    {
        public DsspDefaultLookup()
        {
        }

        public DsspDefaultLookup(LookupRequestType body)
            : base(body)
        {
        }
    }

    public class DsspDefaultDrop : DsspOperation<DropRequestType, PortSet<DefaultDropResponseType, Fault>>
    {
        public DsspDefaultDrop()
            : base(new DropRequestType())
        {
        }

        public DsspDefaultDrop(DropRequestType body)
            : base(body)
        {
        }
    }

    /// <summary>The port a service is created through; the host hands it to the constructor.</summary>
    public class DsspServiceCreationPort : Port<object>
    {
    }
}

namespace Microsoft.Dss.Core.DsspHttp
{
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Dss.ServiceModel.Dssp;
    using W3C.Soap;

    [DataContract]
    public class HttpGetRequestType
    {
    }

    /// <summary>The reply to an HTTP Get: the state, as the page shows it.</summary>
    [DataContract]
    public class HttpResponseType
    {
        public HttpResponseType()
        {
        }

        public HttpResponseType(object state)
        {
            State = state;
        }

        [DataMember]
        public object State { get; set; }
    }

    public class HttpGet : Get<HttpGetRequestType, PortSet<HttpResponseType, Fault>>
    {
    }
}
