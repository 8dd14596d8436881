/*
 * Extends the standard subscribe request with a list of signal names, so a subscriber can say
 * which digital signals it wants.
 */
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Ccr.Core;
using System.ComponentModel;
using W3C.Soap;
using Microsoft.Dss.Core.DsspHttp;
using System.Collections.Generic;
using Microsoft.Dss.Core.Attributes;

namespace DRAVEVIO.Robotics.ACPM
{
	[DataContract()]
	public class DigitalSignalSubscriptionRequest : SubscribeRequestType
	{
		/// <summary>
		/// No constructor fills this, so it stays null until set and readers must allow for that.
		/// </summary>
		string[] _signals;

		/// <summary>
		/// DigitalSignalSubscriptionRequest Signals
		/// </summary>
		[DataMember]
		[Description("List of signals to subscribe to.")]
		public string[] Signals
		{
			get { return _signals; }
			set { _signals = value; }
		}

		public DigitalSignalSubscriptionRequest()
			: base()
		{
		}
	}
}
