using Microsoft.Ccr.Core;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.Core.Attributes;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using W3C.Soap;

namespace Microsoft.Robotics.Services.Simulation.BallCannon
{
    /// <summary>
	/// Simulated ball cannon service operations.
	/// </summary>
	[ServicePort]
	public class SimulatedBallCannonOperations: 
		PortSet< DsspDefaultLookup, DsspDefaultDrop, Get, Fire, SetElevationAngle, SetRotationAngle, SetFirePower>
	{
	}

	/// <summary>
	/// Fire request.
	/// </summary>
	[DataContract]
	[DataMemberConstructor]
	[Description("Fire request.")]
	public class FireRequest
	{
	}
	
	/// <summary>
	/// Fire operation.
	/// </summary>
	[Description("Fire.")]
	public class Fire : Update<FireRequest, PortSet<DefaultUpdateResponseType, Fault>> {}

    /// <summary>
    /// Set elevation angle request.
    /// </summary>
	[DataContract]
	[DataMemberConstructor]
	[Description("Set elevation angle request.")]
	public class SetElevationAngleRequest
	{
		/// <summary>
		/// The angle is passed straight to the joint drive as a quaternion angle, so it is in
		/// radians.
		/// </summary>
		private float _elevation_angle;

		[DataMember]
		public float ElevationAngle 
		{
			get { return _elevation_angle; }
			set { _elevation_angle = value; }
		}
	}

	/// <summary>
	/// Set elevation angle operation.
	/// </summary>
	[Description("Set elevation angle.")]
    public class SetElevationAngle : Update<SetElevationAngleRequest, PortSet<DefaultUpdateResponseType, Fault>> {}
	
	/// <summary>
	/// Set rotation angle request.
	/// </summary>
	[DataContract]
	[DataMemberConstructor]
	[Description("Set rotation angle request.")]
	public class SetRotationAngleRequest
	{
		/// <summary>
		/// This angle turns the turret joint about the X axis.
		/// </summary>
		private float _rotation_angle;

		[DataMember]
		public float RotationAngle 
		{
			get { return _rotation_angle; }
			set { _rotation_angle = value; }
		}
	}

	/// <summary>
	/// Set rotation angle operation.
	/// </summary>
	[Description("Set rotation angle.")]
    public class SetRotationAngle : Update<SetRotationAngleRequest, PortSet<DefaultUpdateResponseType, Fault>> {}
	
	/// <summary>
	/// Set fire power request.
	/// </summary>
	[DataContract]
	[DataMemberConstructor]
	[Description("Set fire power request.")]
	public class SetFirePowerRequest
	{
		/// <summary>
		/// Applied as a one-off force along the barrel; no range check is made.
		/// </summary>
		private float _firePower;

		[DataMember]
		public float FirePower 
		{
			get { return _firePower; }
			set { _firePower = value; }
		}
	}

	/// <summary>
	/// Set fire power operation.
	/// </summary>
	[Description("Set fire power.")]
	public class SetFirePower : Update<SetFirePowerRequest, PortSet<DefaultUpdateResponseType, Fault>> {}

	/// <summary>
	/// Get simulated ball cannon state.
	/// </summary>
	public class Get : Microsoft.Dss.ServiceModel.Dssp.Get<GetRequestType, PortSet<SimulatedBallCannonState, Fault>> {}
}
