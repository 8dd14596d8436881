/*
 * Carries the name of one digital signal as a serializable message body; GetDigitalSignal takes it
 * as its request.
 */
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using System.ComponentModel;
using W3C.Soap;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.Core.Attributes;

namespace DRAVEVIO.Robotics.ACPM
{
	[DataContract()]
	public class DigitalSignalNameRef
	{
		string _name;

		/// <summary>
		/// Defaults the name to an empty string rather than null.
		/// </summary>
		public DigitalSignalNameRef()
			: this(string.Empty)
		{
		}

		public DigitalSignalNameRef(string name)
		{
			_name = name;
		}

		/// <summary>
		/// DigitalSignalName Name
		/// </summary>
		[Description("A reference to a digital signal.")]
		[DataMember]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
	}
}
