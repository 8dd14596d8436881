using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using W3C.Soap;
using System.ComponentModel;

namespace DRAVEVIO.Robotics.ACPM
{
    /// <summary>
    /// Generic subscription operation message.
    /// </summary>
    [Description("Generic subscription operation message.")]
    public class Subscribe : Subscribe<SubscribeRequestType, PortSet<SubscribeResponseType, Fault>>
    {
    }
}
