/*
 * Declares the contract identifier, the serializable state of a controller test service, the port
 * set that clients post requests to, and the Get request type. Each helper method on the port set
 * builds one request message, posts it to the port set itself, and returns that message's response
 * port, where either the typed reply or a SOAP fault arrives. A Get request is answered with a
 * TestState, and only its DataMember properties are serialized. SetDigitalSignal is accepted by
 * the port set, but none of the helpers post it.
 */
using System;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using DRAVEVIO.Robotics.ACPM;

// Controller namespace
namespace ControllerTest
{
    public sealed class Contract
    {
        // unique identifier. Must match what's in the manifest file
        public const string Identifier = "http://schemas.dravevio.com/robotics/acpm/tallador.test.html";
    }

    // state of the controller test
    [DataContract]
    public class TestState
    {
        /// <summary>
        /// Starts as null, so MechanicalUnit reads as null until it is assigned.
        /// </summary>
        private MechanicalUnitData _mechanicalUnit;
        /// <summary>
        /// ACPMInput 
        /// </summary>
        /// <value>The current ACPM input</value>
        [DataMember]
        public string ACPMInput
        {
            get { return _acpmInput; }
            set { _acpmInput = value; }
        }
        /// <summary>
        /// Unlike InScopeValue, this field has no initializer, so ACPMInput is null until it is
        /// set.
        /// </summary>
        private string _acpmInput;
        /// <summary>
        /// Starts as an empty array, so a new state can be enumerated without a null check. The
        /// setter still accepts null.
        /// </summary>
        private string[] _inScope = new string[0];
        /// <summary>
        /// InScope
        /// </summary>
        /// <value>The list of InScope signals </value>
        [DataMember]
        public string[] InScope
        {
            get { return _inScope; }
            set { _inScope = value; }
        }
        private string _inScopeValue = String.Empty;
        /// <summary>
        /// InScopeValue
        /// </summary>
        /// <value>The InScopeValue</value>
        [DataMember]
        public string InScopeValue
        {
            get { return _inScopeValue; }
            set { _inScopeValue = value; }
        }
        private string _ipAddress;
        /// <summary>
        /// IPAddress
        /// </summary>
        /// <value>The IP address</value>
        [DataMember]
        public string IPAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }
        // current MechanicalUnit
        [DataMember]
        public MechanicalUnitData MechanicalUnit
        {
            get { return _mechanicalUnit; }
            set { _mechanicalUnit = value; }
        }
        private string _systemId;
        // the current SystemId
        [DataMember]
        public string SystemId
        {
            get { return _systemId; }
            set { _systemId = value; }
        }
        private string _systemName;
        // the current SystemName
        [DataMember]
        public string SystemName
        {
            get { return _systemName; }
            set { _systemName = value; }
        }
        /// <summary>
        /// Result starts with a success message, so a Get on a fresh state reports this text unless
        /// something overwrites it.
        /// </summary>
        private string _result = "Test seems to have run ok, see VPL log for errors";
        /// <summary>
        /// Result
        /// </summary>
        /// <value>The Result status</value>
        [DataMember]
        public string Result
        {
            get { return _result; }
            set { _result = value; }
        }
    }

    // generic port set
    [ServicePort]
    public class TalladortestOperations : PortSet<DsspDefaultLookup, DsspDefaultDrop, Get, SetDigitalSignal>
    {
        // DSSP LookupRequest
        public virtual PortSet<LookupResponse, W3C.Soap.Fault> DsspDefaultLookup()
        {
            // The request gets a default LookupRequestType body. The caller watches the returned
            // port for a LookupResponse or a Fault.
            DsspDefaultLookup lookup = new DsspDefaultLookup(new LookupRequestType());
            base.Post(lookup);
            return lookup.ResponsePort;
        }
        public virtual PortSet<LookupResponse, W3C.Soap.Fault> DsspDefaultLookup(LookupRequestType body)
        {
            // A null body is replaced with a default request, so the posted message never carries
            // a null body.
            DsspDefaultLookup lookup = new DsspDefaultLookup();
            lookup.Body = body ?? new LookupRequestType();
            base.Post(lookup);
            return lookup.ResponsePort;
        }
        // DSSP Drop
        public virtual PortSet<DefaultDropResponseType, W3C.Soap.Fault> DsspDefaultDrop()
        {
            // Works like the lookup helper, but the reply on the port is a
            // DefaultDropResponseType.
            DsspDefaultDrop drop = new DsspDefaultDrop(new DropRequestType());
            base.Post(drop);
            return drop.ResponsePort;
        }
        public virtual PortSet<DefaultDropResponseType, W3C.Soap.Fault> DsspDefaultDrop(DropRequestType body)
        {
            DsspDefaultDrop drop = new DsspDefaultDrop();
            drop.Body = body ?? new DropRequestType();
            base.Post(drop);
            return drop.ResponsePort;
        }
        /// <summary>
        /// The reply on the returned port is the TestState itself.
        /// </summary>
        public virtual PortSet<TestState, W3C.Soap.Fault> Get()
        {
            Get get = new Get(new GetRequestType());
            base.Post(get);
            return get.ResponsePort;
        }
        public virtual PortSet<TestState, W3C.Soap.Fault> Get(GetRequestType body)
        {
            Get get = new Get();
            get.Body = body ?? new GetRequestType();
            base.Post(get);
            return get.ResponsePort;
        }
    }

    // DSS Get request
    public class Get : Get<GetRequestType, PortSet<TestState, W3C.Soap.Fault>>
    {
        /// <summary>
        /// Leaves the body unset. The Get(GetRequestType) helper assigns the body after
        /// constructing with this overload.
        /// </summary>
        public Get()
            : base()
        {
        }
        public Get(GetRequestType body)
            : base(body)
        {
        }
        /// <summary>
        /// Lets the caller supply its own response port instead of one created by the base class.
        /// </summary>
        public Get(GetRequestType body, PortSet<TestState, W3C.Soap.Fault> responsePort)
            : base(body, responsePort)
        {
        }
    }
}
