/*
 * Builds a simulated cannon from three stacked boxes (a base, a turret and a barrel) joined by two
 * driven joints, and fires ball entities out of the barrel's end. The constructor sizes the parts
 * from the ball radius, lays them out above the given position, creates the child box entities and
 * prepares the joints with empty connectors. The connectors get their entities, and the joints
 * enter the physics engine, only on the first Update. The angle setters queue tasks that set each
 * joint's drive orientation, and Fire reads the barrel's current pose to place each new ball and
 * aim its force.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using Microsoft.Robotics;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using W3C.Soap;

namespace Microsoft.Robotics.Simulation.Engine
{
	using Xna = Microsoft.Xna.Framework;
	[Description("The ball cannon entity.")]
	[DataContract()]
	public class BallCannonEntity : VisualEntity
	{	
		/// <summary>
		/// Never assigned, so it keeps 0; a life range of 0 makes BallEntity skip its distance
		/// check, so fired balls are not removed.
		/// </summary>
		private static float DefaultBallLifeRange;

		private int _child_counter;
		/// <summary>
		/// Used by the parameterless constructor together with DefaultTexture and
		/// DefaultBallRadius.
		/// </summary>
		static private Vector3 DefaultPosition = new Vector3(4, 0, 2);
		static private Vector4 DefaultColor = new Vector4(1, 0.75f, 0.75f, 0.75f);
		static private float DefaultMass = 10; // The cannon itself will weigh 10 kg.
		static private string DefaultTexture = "CellWall.jpg";
		static private float DefaultBallMass = 0.4f;
		static private float DefaultBallRadius = 0.2f; // The cannonball will have a 20 cm radius.
		/// <summary>
		/// These start equal to what UpdateDimensions computes for the default 0.2 radius and are
		/// overwritten by every UpdateDimensions call; being static, all instances share them.
		/// </summary>
		static private Vector3 BaseDimensions = new Vector3(1.008f, 0.224f, 1.008f);
		static private Vector3 TurretDimensions = new Vector3(0.48f, 0.28f, 0.48f);

		/// <summary>
		/// Barrel box size set by UpdateDimensions; its Y extent is the barrel length along which
		/// balls are placed and pushed.
		/// </summary>
		private Vector3 _cannon_dimensions;

		private VisualEntity _base;
		private Vector3 _base_position;

		private VisualEntity _turret;
		private Vector3 _turret_position;


		private VisualEntity _cannon;
		private Vector3 _cannon_position;
		
		/// <summary>
		/// _joint1 links base and turret and is driven by SetRotationAngle; _joint2 links turret
		/// and barrel and is driven by SetElevationAngle.
		/// </summary>
		private PhysicsJoint _joint1;
		private PhysicsJoint _joint2;

		public BallCannonEntity():this( DefaultPosition, DefaultTexture, DefaultBallRadius)
		{
		}

		private string _ball_texture = "";
		/// <summary>
		/// Order matters: Layout reads the dimensions from UpdateDimensions, CreateEntities reads
		/// the positions from Layout, and CreateJoints reads _cannon_dimensions.
		/// </summary>
		public BallCannonEntity (Vector3 position, string ballCannonTexture, float ballRadius)
		{
			_cannon_texture = ballCannonTexture;
			_ball_radius = ballRadius;
			UpdateDimensions();
			Layout (position);
			CreateEntities ();
			CreateJoints ();
		}

		private float _fire_power = 400.0f;
		[Description("Color of ball cannon.")]
		public Vector4 Color 
		{ 
			get { return _color; } 
			// The boxes start with DefaultColor from NewBoxProperties; _color only reaches them
			// when this setter runs.
			set 
			{
				_color = value;
				((SingleShapeEntity)_base).BoxShape.State.DiffuseColor = value;
				((SingleShapeEntity)_turret).BoxShape.State.DiffuseColor = value;
				((SingleShapeEntity)_cannon).BoxShape.State.DiffuseColor = value;
			}
		}

		private Vector4 _color;
		
		/// <summary>
		/// Magnitude of the force each ball receives along the barrel's local Y axis (400 by
		/// default).
		/// </summary>
		public float FirePower { get { return _fire_power; } set { _fire_power = value; } }
		
		private float _ball_radius = DefaultBallRadius;
		private float _ball_diameter = 0.4f;

		private Vector4 _ball_color = new Vector4();
		[Description("Color of ball.")]
		public Vector4 BallColor { get { return _ball_color; } set { _ball_color = value; } }

		[Description("Diameter of ball.")]
		public float BallDiameter { get { return _ball_diameter; } }

		[Description("Radius of ball.")]
		public float BallRadius 
		{ 
			get { return _ball_radius; } 
			// Recomputes BallDiameter, which sets the spawn offset in CalcBallInsertPosition,
			// along with the part dimension fields.
			set { _ball_radius = value; UpdateDimensions(); }
		}

		[Description("Mass of ball.")]
		public float BallMass { get { return _ball_mass; } set { _ball_mass = value; } }

		[Description("Range of ball.")]
		public float BallLifeRange { get { return _ball_life_range; } set { _ball_life_range = value; } }

		[Description("Texture of ball.")]
		public string BallTexture { get { return _ball_texture; } set { _ball_texture = value; } }

		public void Fire() 
		{
			// BallEntity ignores a mass or radius of 0 or less and a negative life range, keeping
			// its own defaults in those cases.
			BallEntity ball_entity = new BallEntity(CalcBallInsertPosition());
			ball_entity.Force = CalcBallForce();
			ball_entity.LifeRange = BallLifeRange;
			ball_entity.Mass = BallMass;
			ball_entity.Radius = BallRadius;
			ball_entity.Texture = BallTexture;
			ball_entity.Color = BallColor;
			SimulationEngine.GlobalInstancePort.Insert(ball_entity);
		}

		public void SetElevationAngle(float elevationAngle) 
		{
			// Turns about the Y axis; XNA's CreateFromAxisAngle takes the angle in radians. The
			// change is queued on DeferredTaskQueue, so the joint drive is set when that task
			// runs, not during this call.
			AxisAngle aAngle = new AxisAngle(new Vector3(0, 1, 0), elevationAngle);			
			Task<AxisAngle> task = new Task<AxisAngle>(aAngle, new Handler<AxisAngle>(SetElevationAngleInternal));
			DeferredTaskQueue.Post(task);
		}
		
		public void SetElevationAngleInternal(AxisAngle elevationAngle) 
		{
			// Converts the axis-angle to a quaternion and makes it the drive target of the
			// turret-to-barrel joint.
			Xna.Quaternion quat = Xna.Quaternion.CreateFromAxisAngle(TypeConversion.ToXNA(elevationAngle.Axis), elevationAngle.Angle);
			_joint2.SetAngularDriveOrientation(TypeConversion.FromXNA(quat));
		}

		public void SetRotationAngle(float rotationAngle) 
		{	
			// Same pattern as SetElevationAngle, but about the X axis and applied to the
			// base-to-turret joint.
			AxisAngle aAngle = new AxisAngle(new Vector3(1, 0, 0), rotationAngle);
			Task<AxisAngle> task = new Task<AxisAngle>(aAngle, new Handler<AxisAngle>(SetRotationAngleInternal));			
			DeferredTaskQueue.Post(task);
		}

		public void SetRotationAngleInternal(AxisAngle rotationAngle) 
		{
			Xna.Quaternion quat = Xna.Quaternion.CreateFromAxisAngle(TypeConversion.ToXNA(rotationAngle.Axis), rotationAngle.Angle);		
			_joint1.SetAngularDriveOrientation(TypeConversion.FromXNA(quat));
		}

		public override void Update(FrameUpdate update)
		{
 			// Runs once: the base is made kinematic so physics does not move it, then both joints
 			// get their entities and are added to the physics engine.
 			if(_firstUpdate) 
			{
				_firstUpdate = false;
				_base.PhysicsEntity.IsKinematic = true;
				InitializeJoints();
			}
			base.Update(update);
		}

		/// <summary>
		/// Creates entities.
		/// </summary>
		private void CreateEntities() 
		{			
			// Each part weighs DefaultMass (10 kg) and is added as a child of this entity.
			_base = NewEntity(NewBoxProperties("CannonBase", DefaultMass, BaseDimensions), _base_position);
			InsertEntity(_base);
			_turret = NewEntity(NewBoxProperties("CannonTurret", DefaultMass, TurretDimensions), _turret_position);
			InsertEntity(_turret);
			_cannon = NewEntity(NewBoxProperties("Cannon", DefaultMass, _cannon_dimensions), _cannon_position);
			InsertEntity(_cannon);
		}

		/// <summary>
		/// Creates constraint joints between the entities.
		/// </summary>
		private void CreateJoints()
		{
			JointAngularProperties jointProps = NewJointProperties();
			
			// Both joints share one properties object; each has two connector slots filled by
			// CreateJointConnector.
			_joint1 = PhysicsJoint.Create(new JointProperties(jointProps, new EntityJointConnector[2]));
			_joint1.State.Name = "Joint1";
			_joint2 = PhysicsJoint.Create(new JointProperties(jointProps, new EntityJointConnector[2]));
			_joint2.State.Name = "Joint2";
			
			// Slot 0 is the top face of the lower part and slot 1 the bottom face of the upper
			// part, so each joint sits where the boxes touch.
			CreateJointConnector(_joint1, BaseDimensions.Y * 0.5f, 0);
			CreateJointConnector(_joint1, -TurretDimensions.Y * 0.5f, 1);
			CreateJointConnector(_joint2, TurretDimensions.Y * 0.5f, 0);
			CreateJointConnector(_joint2, -_cannon_dimensions.Y * 0.5f, 1);
		}
		
		/// <summary>
		/// Creates joint connector for a joint.
		/// </summary>
		/// <param name="joint">Joint.</param>
		/// <param name="attachY">Y attachment position.</param>
		/// <param name="index">Index of connector.</param>
		private static void CreateJointConnector(PhysicsJoint joint, float attachY, int index)
		{
			// The attach point is in the entity's local frame; the entity is left null until Join
			// sets it.
			joint.State.Connectors[index] = new EntityJointConnector(null,
				new Vector3(0, 0, 1), new Vector3(0, 1, 0), new Vector3(0, attachY, 0));
		}
		
		/// <summary>
		/// Calculates the force to be applied on the ball.
		/// </summary>
		/// <returns>Calculated force.</returns>
		private Vector3 CalcBallForce()
		{
			// The local force (0, FirePower, 0) is rotated by the barrel's orientation; with
			// identity orientation and the default power it stays (0, 400, 0), straight up.
			Xna.Matrix rotMat = Xna.Matrix.CreateFromQuaternion(TypeConversion.ToXNA(_cannon.State.Pose.Orientation));
			Xna.Vector3 localForce = new Xna.Vector3(0, _fire_power, 0);
			Xna.Vector3 finalForce;
			Xna.Vector3.Transform(ref localForce, ref rotMat, out finalForce);
			return TypeConversion.FromXNA(finalForce);
		}

		/// <summary>
		/// Calculates insertion position of ball.
		/// </summary>
		/// <returns>Insert position.</returns>
		private Vector3 CalcBallInsertPosition()
		{
			Xna.Vector3 localPos;
			Pose currPose = _cannon.State.Pose;
			Xna.Matrix rotMat = Xna.Matrix.CreateFromQuaternion(TypeConversion.ToXNA(currPose.Orientation));
			
			float halfHeight = _cannon_dimensions.Y * 0.5f;
			// With the default 0.2 radius the barrel is 0.84 tall, so the offset is 0.42 + 0.4 +
			// 0.01 = 0.83 along the barrel, leaving the ball clear of the barrel's end.
			Xna.Vector3 localOffset = new Xna.Vector3(0, halfHeight + BallDiameter + 0.01f, 0);
			
			Xna.Vector3.Transform(ref localOffset, ref rotMat, out localPos);
			return currPose.Position + TypeConversion.FromXNA(localPos);
		}
		
		/// <summary>
		/// Initializes joints.
		/// </summary>
		private void InitializeJoints() 
		{
			// Index 0 gets the lower part and index 1 the upper, matching the attach points set in
			// CreateJoints.
			Join(_joint1, _base, _turret);
			Join(_joint2, _turret, _cannon);
			
			PhysicsEngine.InsertJoint(_joint1);
			PhysicsEngine.InsertJoint(_joint2);
		}
		
		/// <summary>
		/// Joins two entities using the provided joint.
		/// </summary>
		/// <param name="joint">Joint to use.</param>
		/// <param name="v1">First visual entity.</param>
		/// <param name="v2">Second visual entity.</param>
		private static void Join(PhysicsJoint joint, VisualEntity v1, VisualEntity v2) {
			EntityJointConnector[] connectors = joint.State.Connectors;
			// Only checked in debug builds; CreateJoints allocates exactly two slots.
			Debug.Assert(connectors.Length >= 2);
			connectors[0].Entity = v1;
			connectors[1].Entity = v2;
		}
		
		/// <summary>
		/// Calculates layout for cannon.
		/// </summary>
		/// <param name="position">Position of cannon.</param>
		private void Layout(Vector3 position) 
		{
			// Each part's center sits half its height above the part below; with the default
			// dimensions at (4, 0, 2), centers fall at Y 0.112, 0.364 and 0.924.
			_base_position = new Vector3(position.X, position.Y 
				+ BaseDimensions.Y * 0.5f, position.Z);
			_turret_position = new Vector3(_base_position.X, position.Y 
				+ BaseDimensions.Y + TurretDimensions.Y * 0.5f, _base_position.Z);
			_cannon_position = new Vector3(_base_position.X, position.Y 
				+ BaseDimensions.Y + TurretDimensions.Y + _cannon_dimensions.Y * 0.5f, _base_position.Z);
		}

		/// <summary>
		/// Creates new default properties for a box with given mas and dimensions.
		/// </summary>
		/// <param name="name">Name of the box.</param>
		/// <param name="mass">Mass of the box.</param>
		/// <param name="dimensions">Dimensions of the box.</param>
		private BoxShapeProperties NewBoxProperties(string name, float mass, Vector3 dimensions) 
		{
			// All three parts share the cannon texture and DefaultColor.
			BoxShapeProperties box = new BoxShapeProperties(name, mass, new Pose(), dimensions);
			box.TextureFileName = _cannon_texture;
			box.DiffuseColor = DefaultColor;
			return box;
		}

		private string _cannon_texture = DefaultTexture;

		/// <summary>
		/// Creates new entity according to properties passed as parameters.
		/// </summary>
		/// <param name="props">Box properties.</param>
		/// <param name="position">Position of the box.</param>
		private SingleShapeEntity NewEntity(BoxShapeProperties props, Vector3 position) 
		{
			BoxShape box = new BoxShape(props);
			SingleShapeEntity boxEntity = new SingleShapeEntity(box, position);
			// The part name gets the counter as a suffix, formatted with the invariant culture.
			boxEntity.State.Name = props.Name + _child_counter.ToString(CultureInfo.InvariantCulture);
			
			// We set the pose explicitly in order to set the same orientation as the used model
			boxEntity.State.Pose = new Pose(position, new Quaternion(0,0,0,1));
			return  boxEntity;
		}

		private float _ball_life_range = DefaultBallLifeRange;
		private float _ball_mass = DefaultBallMass;

		/// <summary>
		/// Creates new joint properties.
		/// </summary>
		/// <returns>Joint properties.</returns>
		private static JointAngularProperties NewJointProperties() 
		{
			JointAngularProperties props = new JointAngularProperties();
			// Twist and swing use the same position drive, so both joints can be steered to a
			// target orientation.
			JointDriveProperties twistDrive = new JointDriveProperties(JointDriveMode.Position, new SpringProperties(50000, 10000, 0), 1000000);

			props.TwistMode = JointDOFMode.Free;
			props.TwistDrive = twistDrive;
			// With W last, as the identity (0,0,0,1) in NewEntity shows, this is a half turn about
			// Y.
			props.DriveTargetOrientation = new Quaternion(0, 1, 0, 0);
			props.Swing1Mode = JointDOFMode.Free;
			props.Swing2Mode = JointDOFMode.Free;
			props.SwingDrive = twistDrive;
			return props;
		}
		
		/// <summary>
		/// Updates dimensions according to current radius.
		/// </summary>
		private void UpdateDimensions()
		{
			// A radius of 0 or less falls back to DefaultBallRadius.
			float radius = DefaultBallRadius;
			if (_ball_radius > 0) 
			{
				radius = _ball_radius;
			}
			_ball_diameter = radius * 2;
			// For radius 0.2: diameter 0.4, barrel (0.4, 0.84, 0.4), turret (0.48, 0.28, 0.48),
			// base (1.008, 0.224, 1.008).
			_cannon_dimensions = new Vector3(_ball_diameter, 2.1f * _ball_diameter, _ball_diameter);
			TurretDimensions = new Vector3(1.2f * _cannon_dimensions.X, 0.7f * _ball_diameter, 1.2f * _cannon_dimensions.Z);
			BaseDimensions = new Vector3(2.1f * TurretDimensions.X, 0.8f * TurretDimensions.Y, 2.1f * TurretDimensions.Z);
		}

		/// <summary>
		/// Cleared by the first Update so joint setup happens only once.
		/// </summary>
		private bool _firstUpdate = true;
	}
}
