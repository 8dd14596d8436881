/*
 * Declares two DSS Get operation messages. GetSystemInfo takes an empty GetSystemInfoRequestType
 * and replies with SystemInfo. The general Get replies with the whole ControllerState. The Get
 * constructors only pass the request body and the optional response port on to the base Get.
 */
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using W3C.Soap;
using System.ComponentModel;

namespace DRAVEVIO.Robotics.ACPM
{
    /// <summary>
    /// Get information about the DRAVEVIO robot controller system.
    /// </summary>
    [Description("Get information about the DRAVEVIO robot controller system.")]
    public class GetSystemInfo : Get<GetSystemInfoRequestType, PortSet<SystemInfo, Fault>>
    {
    }

    /// <summary>
    /// Get Operation.
    /// </summary>
    public class Get : Get<GetRequestType, PortSet<ControllerState, Fault>>
    {
        public Get()
        {
        }

        public Get(GetRequestType body)
            : base(body)
        {
        }

        /// <summary>
        /// The caller supplies the response port here. With the other constructors, the base class
        /// decides the port.
        /// </summary>
        public Get(GetRequestType body, PortSet<ControllerState, Fault> responsePort)
            : base(body, responsePort)
        {
        }
    }
}
