namespace Microsoft.Robotics.Services.Simulation.BallCannon
{
	using System;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.Core;
    using Microsoft.Dss.Core.DsspHttp;
    using Microsoft.Dss.Core.Attributes;
    using Microsoft.Dss.ServiceModel.Dssp;
    using Microsoft.Xna.Framework;
    using Color = Microsoft.Robotics.Services.Simulation.SimulatedFence.Color;

	/// <summary>
	/// The state of simulated ball cannon.
	/// </summary>
	[DataContract()]
	[Description("Simulated ball cannon state.")]
	public class SimulatedBallCannonState
	{
		private float _ballLifeRange = 100.0f; // Max travel distance of cannon balls, by default 100 meters.
		private float _ballMass = 0.5f; // By default, a ball weights 500 g.
		/// <summary>
		/// This default differs from the entity's own 0.2 m ball radius.
		/// </summary>
		private float _ballRadius = 1.0f; // Default radius is one meter.
		private string _ballTexture = ""; // No texture.
		private Color _ballDiffuseColor = new Color(); 
		private const string DefaultTexture = "CellWall.jpg";
		private string _cannonTexture = DefaultTexture;
		private float _elevationAngle;
		/// <summary>
		/// This default differs from the entity's 400.
		/// </summary>
		private float _firePower = 300.0f;
		/// <summary>
		/// When false, the service starts without adding the cannon to the scene.
		/// </summary>
		private bool _insertEntity = true;
		private Coordinate _position = new Coordinate();
		private float _rotationAngle;
		private Color _diffuseColor = new Color();

		/// <summary>
		/// When set to true entity is inserted in simulation at service start-up phase.
		/// </summary>
		[DataMember]
		[Description("When true the entity is inserted in simulation at start of service..")]
		public bool InsertEntity 
		{
			get { return _insertEntity; }
			set { _insertEntity = value; }
		}

		[DataMember]
		[Description("Diffuse color of ball cannon.")]
		public Color DiffuseColor 
		{
			get { return _diffuseColor; }
			set { _diffuseColor = value; }
		}
		
		/// <summary>
		/// Elevation angle of cannon.
		/// </summary>
		[DataMember]
		[Description("Elevation angle for ball cannon.")]
		public float ElevationAngle
		{
			get { return _elevationAngle; }
			set { _elevationAngle = value; }
		}
		
		/// <summary>
		/// Fire power of the cannon, ie. the power at which fired balls are flung.
		/// </summary>
		[DataMember]
		[Description("Fire power for ball cannon.")]
		public float FirePower 
		{ 
			get { return _firePower; } 
			set { _firePower = value; } 
		}
		
		/// <summary>
		/// Position of cannon.
		/// </summary>
		[DataMember]
		[Description("Position of ball cannon.")]
		public Coordinate Position
		{
			get	{ return _position;	}
			set	{ _position = value; }
		}
		
		/// <summary>
		/// Rotation angle of cannon.
		/// </summary>
		[DataMember]
		[Description("Rotation angle for ball cannon.")]
		public float RotationAngle
		{
			get { return _rotationAngle; }
			set { _rotationAngle = value; }
		}

		/// <summary>
		/// Texture for the cannon.
		/// </summary>
		[DataMember]
		[Description("Texture file for ball cannon.")]
		public string Texture 
		{ 
			get 
			{ 
				// An empty or null value always gives the default texture, whether set or read.
				if(!String.IsNullOrEmpty(_cannonTexture)){
					return _cannonTexture; 
				}
				return DefaultTexture;
			} 
			set 
			{
				if (!String.IsNullOrEmpty(value)) 
				{
					_cannonTexture = value;
				} 
				else 
				{
					_cannonTexture = DefaultTexture;
				}
			}
		}

		/// <summary>
		/// Diffuse color of balls.
		/// </summary>
		[DataMember]
		[Description("Diffuse color of cannon ball.")]
		public Color BallDiffuseColor 
		{
			get { return _ballDiffuseColor; }
			set { _ballDiffuseColor = value; }
		}

        /// <summary>
        /// The distance a ball travels before it is removed from the scene.
		/// When value is set to 0, balls remain in the scene indefinitely.
        /// </summary>
		[DataMember]
		[Description("Distance after which cannon ball is removed. Balls remain in the scene, when value is set to 0.")]
        public float BallLifeRange
        {
            get
            {
                // Negatives read as 0, which keeps balls in the scene indefinitely.
                if (_ballLifeRange >= 0)
                {
                    return _ballLifeRange;
                }
                return 0;
            }

            set
            {
                if (value >= 0)
                {
					_ballLifeRange = value;
                }
				else 
				{
					_ballLifeRange = 0;
				}
            }
        }

		/// <summary>
		/// Mass of balls.
		/// </summary>
		[Description("Mass of cannon ball.")]
		[DataMember]
		public float BallMass 
		{ 
			get 
			{ 
				// A mass of zero or less falls back to 0.5 kg on both set and get.
				if (_ballMass > 0)
				{
					return _ballMass;
				}
				return 0.5f;
			}
			set 
			{
				if (value > 0) 
				{
					_ballMass = value;
				} 
				else 
				{
					_ballMass = 0.5f;
				}
			} 
		}

		/// <summary>
		/// Radius of balls.
		/// </summary>
		[DataMember]
		[Description("Radius of cannon ball.")]
		public float BallRadius 
		{ 
			get 
			{ 
				// A radius of zero or less falls back to 0.5, not to the 1 m default.
				if(_ballRadius > 0)
				{
					return _ballRadius;
				}
				return 0.5f;
			}
			set 
			{
				if (value > 0) 
				{
					_ballRadius = value;
				} 
				else 
				{ 
					_ballRadius = 0.5f; 
				}
			} 
		}

		/// <summary>
		/// Texture of balls.
		/// </summary>
		[DataMember()]
		[Description("Texture file used for cannon ball.")]
		public string BallTexture 
		{ 
			get { return _ballTexture; } 
			set { _ballTexture = value; }
		}
	}
}
