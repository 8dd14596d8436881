using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using System.ComponentModel;
using W3C.Soap;

namespace DRAVEVIO.Robotics.ACPM
{
	/// <summary>
	/// SubscribeDigitalSignal Operation
	/// </summary>
	[Description("Subscribe to a digital signal.")]
	public class SubscribeDigitalSignal : Subscribe<DigitalSignalSubscriptionRequest, PortSet<SubscribeResponseType, Fault>, Microsoft.Ccr.Core.Port<SetDigitalSignal>>
	{
	}
}
