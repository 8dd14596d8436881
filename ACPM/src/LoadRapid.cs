/*
 * Declares the DSS message types for working with RAPID. LoadRapid and StartStopRapidTask are
 * Update operations whose bodies are RapidNameRef and StartStopRequest. ResetProgramPointer pairs
 * with the empty ResetProgramPointerRequest. All three reply on a port that carries either
 * DefaultUpdateResponseType or a Fault. The request classes are data contracts, so their
 * DataMember properties make up the serialized body.
 */
using DRAVEVIO.Robotics.ACPM;
using System;
using System.ComponentModel;

using Microsoft.Dss.Core.Attributes;
using DRAVEVIO.Robotics.Controllers.RapidDomain;
using DRAVEVIO.Robotics.Controllers;

using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using W3C.Soap;
using Fault = W3C.Soap.Fault;

namespace DRAVEVIO.Robotics.ACPM
{
    [Description("Load a RAPID module or program by name to the DRAVEVIO robot controller system.")]
    public class LoadRapid : Update<RapidNameRef, PortSet<DefaultUpdateResponseType, Fault>>
    {
        public LoadRapid()
        {
        }

        public LoadRapid(RapidNameRef body)
            : base(body)
        {
        }

        /// <summary>
        /// Lets the caller supply the port on which the DefaultUpdateResponseType or Fault reply
        /// arrives.
        /// </summary>
        public LoadRapid(RapidNameRef body, PortSet<DefaultUpdateResponseType, Fault> responsePort)
            : base(body, responsePort)
        {
        }
    }

    [Description("Start or stop the RAPID task in the DRAVEVIO robot controller system.")]
    public class StartStopRapidTask : Update<StartStopRequest, PortSet<DefaultUpdateResponseType, Fault>>
    {
        public StartStopRapidTask()
        {
        }

        public StartStopRapidTask(StartStopRequest body)
            : base(body)
        {
        }

        /// <summary>
        /// Lets the caller supply the port on which the DefaultUpdateResponseType or Fault reply
        /// arrives.
        /// </summary>
        public StartStopRapidTask(StartStopRequest body, PortSet<DefaultUpdateResponseType, Fault> responsePort)
            : base(body, responsePort)
        {
        }
    }

    /// <summary>
    /// Declares no constructors, so only the implicit parameterless one exists; the body and
    /// response port have to be assigned afterwards.
    /// </summary>
    [Description("Reset the program pointer for a RAPID program in the DRAVEVIO robot controller system, next execution of the RAPID program starts from the beginning.")]
    public class ResetProgramPointer : Update<ResetProgramPointerRequest, PortSet<DefaultUpdateResponseType, Fault>>
    {
    }

    [Description("A reference to a RAPID module or program.")]
    [DataContract]
    public class RapidNameRef
    {
        string _name;

        /// <summary>
        /// The default name is an empty string rather than null.
        /// </summary>
        public RapidNameRef() : this(String.Empty) { }
        public RapidNameRef(string name)
        {
            Name = name;
        }

        [Description("The name of the RAPID module or program.")]
        [DataMember()]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }

    /// <summary>
    /// Has no members, so the operation type alone carries the whole request.
    /// </summary>
    [Description("Request reset of the RAPID program pointer.")]
    [DataContract]
    public class ResetProgramPointerRequest
    {
    }

    [Description("Start/Stop request of the RAPID task.")]
    [DataContract]
    public class StartStopRequest
    {
        bool _start;
        
        /// <summary>
        /// Defaults to false, so a request built without arguments asks to stop the task.
        /// </summary>
        public StartStopRequest() : this(false) { }
        public StartStopRequest(bool start)
        {
            _start = start;
        }
        
        [Description("Start(true) or stop(false) the RAPID task.")]
        [DataMember()]
        public bool Start
        {
            get { return _start; }
            set { _start = value; }
        }
    }
}
