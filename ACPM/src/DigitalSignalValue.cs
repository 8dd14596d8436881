/*
 * Pairs a digital signal's name with its boolean state; it is the reply of GetDigitalSignal and
 * the body that SetDigitalSignal carries.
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
	public class DigitalSignalValue
	{
		bool _value;
		string _name;

		/// <summary>
		/// A new value defaults to false with an empty name.
		/// </summary>
		public DigitalSignalValue()
			: this(false, string.Empty)
		{
		}

		/// <summary>
		/// Note the argument order: the value comes before the name.
		/// </summary>
		public DigitalSignalValue(bool value, string name)
		{
			_value = value;
			_name = name;
		}

		/// <summary>
		/// DigitalSignalValue Name
		/// </summary>
		[DataMember()]
		[Description("Name of the digital signal.")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// DigitalSignalValue Value
		/// </summary>
		[DataMember()]
		[Description("Value of the digital signal.")]
		public bool Value
		{
			get { return _value; }
			set { _value = value; }
		}
	}
}
