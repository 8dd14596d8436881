using System;
using System.ComponentModel;
using W3C.Soap;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using xna = Microsoft.Xna.Framework;

namespace Microsoft.Robotics.Simulation.Engine
{
	/// <summary>
	/// A ball entity that applies its force during the first update.
	/// </summary>
	[Description("Ball entity, applies force during first update.")]
	public class BallEntity : SingleShapeEntity
	{
		private bool _first_update = true;
		private bool _force_applied = false;
		private float _life_range = 0.0f;
		private float _mass = 0.5f;
		private float _radius = 0.5f;
		private Vector3 _force = new Vector3();
		private Vector3 _position = new Vector3();
		private xna.Vector3 _start_position = new xna.Vector3();
		private string _texture = "";
		private Vector4 _color = new Vector4();

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="position">Start position of the ball.</param>
		public BallEntity(Vector3 position)
		{
            _position = position;
			// SingleShapeEntity is explicitly serialized and therefore must be initialized otherwise it can be null
            SphereShapeProperties sphereProps = new SphereShapeProperties("CannonBall:" + Guid.NewGuid().ToString(), _mass, 
				new Pose(), _radius);
            sphereProps.Material = new MaterialProperties("BallMaterial", 1, 1, 1);
            SphereShape = new SphereShape(sphereProps);
			// The pose is set on the entity itself; the shape pose stays at the origin relative to
			// it.
			EntityState.Pose = new Pose(_position, new Quaternion(0, 0, 0, 1));
			State.Name = sphereProps.Name;
		}

		[Description("Color of ball.")]
		public Vector4 Color 
		{ 
			get { return _color; } 
			set 
			{
				_color = value;
				SphereShape.State.DiffuseColor = value;
			}
		}

		/// <summary>
		/// Force on the ball.
		/// </summary>
		[Description("Force on ball.")]
		public Vector3 Force { get { return _force; } set { _force = value; } }

		/// <summary>
		/// Life range before the ball is removed. If value is set to 0 no checks are performed.
		/// </summary>
		[Description("Life range of ball.")]
		public float LifeRange 
		{ 
			get { return _life_range; } 
			// Negative values are ignored and the previous range stays; 0 means the range is never
			// checked.
			set { if (value >= 0) _life_range = value; }
		}

		/// <summary>
		/// Sets the mass of the ball.
		/// </summary>
		[Description("Mass of ball.")]
		public float Mass 
		{ 
			get { return _mass; }
			set 
			{
				// A mass of zero or less is ignored and the shape mass stays unchanged.
				if (value > 0) 
				{
					_mass = value;
					base.SphereShape.State.MassDensity.Mass = value;
				}
			}
		}

		/// <summary>
		/// Set's the ball's radius.
		/// </summary>
		[Description("Radius of ball.")]
		public float Radius 
		{ 
			get { return _radius; }
			set
			{
				// A radius of zero or less is ignored.
				if (value > 0)
				{
					_radius = value;
					base.SphereShape.State.Radius = value;
				}
			}
		}

		/// <summary>
		/// Texture of ball.
		/// </summary>
		[Description("Texture of ball.")]
		public string Texture 
		{ 
			get { return _texture; }
			set 
			{
				_texture = value;
				State.Assets.DefaultTexture = value;
			}
		}

		public override void Update(FrameUpdate update)
		{
            try 
			{
				if(_first_update)
				{
					// The start point is taken on the first update, after the ball is placed, and
					// range is measured from here.
					_start_position = this.Position;
					_first_update = false;
				}

				if (_life_range > 0) 
				{
					// Check if life range has been exceeded.
					float distance = xna.Vector3.Distance(Position, _start_position);
					if(distance > _life_range) 
					{
						// Removal is posted, not immediate; the return skips the force and the
						// base update for this frame.
						SimulationEngine.GlobalInstancePort.Post(
							new Microsoft.Robotics.Simulation.Engine.DeleteSimulationEntity(this));
						return;
					}
				}

				if(!_force_applied) 
				{
					// Force is given once, as an impulse on the first update, not applied again
					// each frame.
					base.PhysicsEntity.ApplyForce(_force, true);
				}
			}
			finally 
			{
				// Inside finally, the force counts as applied even if ApplyForce throws, so it is
				// never sent twice.
				_force_applied = true;
			}
			base.Update(update);
		}
	}
}
