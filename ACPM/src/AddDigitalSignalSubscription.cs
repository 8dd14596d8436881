using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using System.ComponentModel;
using W3C.Soap;

namespace DRAVEVIO.Robotics.ACPM
{
	/// <summary>
	/// AddDigitalSignalSubscription Operation
	/// </summary>
	[Description("Add subscription for a specific digital signal.")]
	public class AddDigitalSignalSubscription : Update<DigitalSignalNameRef, PortSet<DefaultUpdateResponseType, Fault>>
	{
	}
}
