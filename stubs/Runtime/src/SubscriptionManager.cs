// Plain stand-in for the DSS subscription manager service: subscribers by URI, keyed queries,
// and notifications posted to the port each subscriber URI reaches. Not the real runtime.
namespace Microsoft.Dss.Services.SubscriptionManager
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Dss.ServiceModel.Dssp;
    using W3C.Soap;

    public sealed class Contract
    {
        public const string Identifier = "http://schemas.microsoft.com/xw/2005/01/subscriptionmanager.html";
    }

    [DataContract]
    public class QueryType
    {
        public QueryType()
        {
        }

        public QueryType(string[] keys)
        {
            Keys = keys;
        }

        [DataMember]
        public string[] Keys { get; set; }
    }

    [DataContract]
    public class InsertSubscriptionMessage
    {
        public InsertSubscriptionMessage()
        {
        }

        public InsertSubscriptionMessage(string subscriber, int expiration, QueryType[] queryList)
        {
            Subscriber = subscriber;
            Expiration = expiration;
            QueryList = queryList;
        }

        [DataMember]
        public string Subscriber { get; set; }

        [DataMember]
        public int Expiration { get; set; }

        [DataMember]
        public QueryType[] QueryList { get; set; }
    }

    public class InsertSubscription : Insert<InsertSubscriptionMessage, PortSet<SubscribeResponseType, Fault>>
    {
        public InsertSubscription(InsertSubscriptionMessage body)
            : base(body)
        {
        }
    }

    /// <summary>A notification: its value reaches subscribers whose queries hold one of the keys (all, without keys).</summary>
    public class Submit
    {
        public Submit(object value, string action, string[] keys)
        {
            Value = value;
            Action = action;
            Keys = keys;
        }

        public object Value { get; private set; }

        public string Action { get; private set; }

        public string[] Keys { get; private set; }
    }

    public class SubscriptionManagerPort : PortSet<InsertSubscription, Submit>
    {
        /// <summary>Every port is its own manager.</summary>
        public SubscriptionManagerPort()
        {
            new Manager(this);
        }

        private class Manager
        {
            private readonly List<InsertSubscriptionMessage> _subscribers = new List<InsertSubscriptionMessage>();

            public Manager(SubscriptionManagerPort port)
            {
                Arbiter.Activate(
                    Arbiter.Receive<InsertSubscription>(true, port, Insert),
                    Arbiter.Receive<Submit>(true, port, Notify));
            }

            private void Insert(InsertSubscription insert)
            {
                lock (_subscribers)
                    _subscribers.Add(insert.Body);
                SubscribeResponseType response = new SubscribeResponseType();
                response.Subscriber = insert.Body.Subscriber;
                insert.ResponsePort.Post(response);
            }

            private void Notify(Submit submit)
            {
                InsertSubscriptionMessage[] subscribers;
                lock (_subscribers)
                    subscribers = _subscribers.ToArray();
                foreach (InsertSubscriptionMessage subscriber in subscribers)
                {
                    // Delivery here is a direct post to whatever port this process finds for the
                    // subscriber URI, and a URI with no port is skipped while its entry stays in
                    // the list; the DSS subscription manager instead sends notifications as DSSP
                    // messages to the subscriber's address.
                    IPort port = ServiceDirectory.Lookup(subscriber.Subscriber);
                    if (port != null && Matches(subscriber, submit.Keys))
                        Post(port, submit.Value);
                }
            }

            private static bool Matches(InsertSubscriptionMessage subscriber, string[] keys)
            {
                if (keys == null)
                    return true;
                foreach (QueryType query in subscriber.QueryList ?? new QueryType[0])
                {
                    foreach (string key in query.Keys ?? new string[0])
                    {
                        if (Array.IndexOf(keys, key) >= 0)
                            return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// An operation goes as it is; a body goes as the operation of the subscriber's port
            /// whose body type it is (as it is, to a port of no operation type).
            /// </summary>
            private static void Post(IPort port, object value)
            {
                if (!(value is DsspOperation))
                {
                    IPort[] ports = port is IPortSet ? ((IPortSet)port).Ports : new IPort[] { port };
                    foreach (IPort candidate in ports)
                    {
                        Type operation = candidate.GetType().IsGenericType ? candidate.GetType().GetGenericArguments()[0] : null;
                        if (operation != null && typeof(DsspOperation).IsAssignableFrom(operation)
                            && operation.GetProperty("Body").PropertyType.IsInstanceOfType(value))
                        {
                            DsspOperation op = (DsspOperation)Activator.CreateInstance(operation);
                            operation.GetProperty("Body").SetValue(op, value, null);
                            candidate.PostUnknownType(op);
                            return;
                        }
                    }
                }

                port.TryPostUnknownType(value);
            }
        }
    }
}
