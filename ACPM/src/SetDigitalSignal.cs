/*
 * Defines the Update operation that assigns a DigitalSignalValue to the signal it names, replying
 * with the default update response or a Fault.
 */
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
		public SetDigitalSignal()
		{
		}

		public SetDigitalSignal(DigitalSignalValue body)
			: base(body)
		{
		}

		/// <summary>
		/// Lets the caller supply the reply port.
		/// </summary>
		public SetDigitalSignal(DigitalSignalValue body, PortSet<DefaultUpdateResponseType, Fault> responsePort)
			: base(body, responsePort)
		{
		}
	}
}
