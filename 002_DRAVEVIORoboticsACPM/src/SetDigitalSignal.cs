using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using System.ComponentModel;
using W3C.Soap;

namespace DRAVEVIO.Robotics.ACPM
{
	/// <summary>
	/// SetDigitalSignal Operation
	/// </summary>
	[Description("Assign value to a digital signal.")]
	public class SetDigitalSignal : Update<DigitalSignalValue, PortSet<DefaultUpdateResponseType, Fault>>
	{
	}
}
