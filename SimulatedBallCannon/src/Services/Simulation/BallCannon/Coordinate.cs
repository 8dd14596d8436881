namespace Microsoft.Robotics.Services.Simulation.BallCannon
{
	using System;
	using System.Globalization;
	using System.Xml.Serialization;
	using Microsoft.Dss.Core.Attributes;

	/// <summary>
	/// Describes a coordinate.
	/// </summary>
	[DataContract]
	public class Coordinate
	{
		/// <summary>
		/// One shared instance is returned by Zero and its setters are public, so changing it
		/// changes Zero everywhere.
		/// </summary>
		private static Coordinate _zero = new Coordinate(0,0,0);
		private float _x;
		private float _y;
		private float _z;

		/// <summary>
		/// Empty constructor.
		/// </summary>
		public Coordinate() : this(0,0,0)
		{
		}

		/// <summary>
		/// Constructor that accepts the following parameters:
		/// </summary>
		/// <param name="x">X.</param>
		/// <param name="y">Y.</param>
		/// <param name="z">Z.</param>
		public Coordinate(float x, float y, float z)
		{
			_x = x;
			_y = y;
			_z = z;
		}

		/// <summary>
		/// X.
		/// </summary>
		[DataMember]
		public float X
		{
			get { return _x; }
			set { _x = value; }
		}

		/// <summary>
		/// Y.
		/// </summary>
		[DataMember]
		public float Y
		{
			get { return _y; }
			set { _y = value; }
		}

		/// <summary>
		/// Z.
		/// </summary>
		[DataMember]
		public float Z
		{
			get { return _z; }
			set { _z = value; }
		}

		/// <summary>
		/// Coordinate zero.
		/// </summary>
		public static Coordinate Zero
		{
			get { return _zero; }
		}

		/// <summary>
		/// True if all coordinates are equal.
		/// </summary>
		public bool Equals(Coordinate other)
		{
			// Floats are compared exactly; equal values from different arithmetic may not match. A
			// null argument throws.
			return (this.X == other.X && this.Y == other.Y && this.Z == other.Z);
		}

		public override bool Equals(object obj)
		{
			bool eq = false;

			// The "is" check also rules out null, so a null argument returns false.
			if (obj != null && obj is Coordinate)
			{
				eq = this.Equals((Coordinate)obj);
			}
			return eq;
		}

		/// <summary>
		/// Returns a string, which contains the values.
		/// </summary>
		public override string ToString()
		{
			// Numbers follow the current culture, so the decimal separator varies with the
			// machine's locale.
			CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
			return String.Format(ci, "{{X:{0} Y:{1} Z:{2}}}", X.ToString(ci), Y.ToString(ci), Z.ToString(ci));
		}
	}
}
