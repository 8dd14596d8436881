/*
 * Defines the Get operation that asks for a digital signal by name and replies with a
 * DigitalSignalValue or a Fault.
 */
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using System.ComponentModel;
using W3C.Soap;

namespace DRAVEVIO.Robotics.ACPM
{
	/// <summary>
	/// GetDigitalSignal Operation
	/// </summary>
	[Description("Receive the value of a digital signal.")]
	public class GetDigitalSignal : Get<DigitalSignalNameRef, PortSet<DigitalSignalValue, Fault>>
	{
		public GetDigitalSignal()
		{
		}

		public GetDigitalSignal(DigitalSignalNameRef body)
			: base(body)
		{
		}

		/// <summary>
		/// Lets the caller supply the port that receives the reply.
		/// </summary>
		public GetDigitalSignal(DigitalSignalNameRef body, PortSet<DigitalSignalValue, Fault> responsePort)
			: base(body, responsePort)
		{
		}
	}
}
