/*
 * DSS Get message that takes a SignalNameRef and replies with a SignalValue or a Fault.
 */
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using W3C.Soap;

namespace DRAVEVIO.Robotics.ACPM
{
    public class GetSignalValue : Get<SignalNameRef, PortSet<SignalValue, Fault>>
    {
    }
}
