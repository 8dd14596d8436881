/*
 * A box-shaped simulation entity, raised so its base rests at the given height, that can briefly
 * flash its colour. The constructors store a pose, size, kinematic flag and optional contact port,
 * then CreateFenceEntity builds a single box shape from them. Initialize subscribes the physics
 * entity to contacts when a port was given. The first Update applies the kinematic flag. While a
 * flash is active, each Update advances a step counter that saves, varies and then restores the
 * mesh's diffuse colour, and ChangeColor starts or restarts that flash.
 */
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.ComponentModel;
using xna = Microsoft.Xna.Framework;


namespace Microsoft.Robotics.Simulation.Engine
{
    /// <summary>
    /// The simple Fence simulation entity
    /// </summary>
    [Description("The simple Fence simulation entity.")]
    [DataContract]
    public class FenceEntity : SingleShapeEntity
    {
        Pose _worldPose;
        bool _kinematicEntity;
        Port<EntityContactNotification> _contactPort;
        bool _changeColor = false;
        ColorValue _prevColor;
        int _colorStep = 0;
        
        public FenceEntity()
        {
            _worldPose = new Pose(new Vector3(4.0f, 0.0f, 2.0f));
            CreateFenceEntity();
        }

        public FenceEntity(Pose worldPose, bool kinematicEntity)
        {
            _worldPose = worldPose;
            _kinematicEntity = kinematicEntity;
            
            CreateFenceEntity();
        }

        public FenceEntity(Vector3 position, float rotationY, float width, float height, float length, bool kinematicEntity, Port<EntityContactNotification> contactPort)
        {
            _worldPose.Position = position;
            // The fence is turned about the world Y axis by rotationY, in radians, since
            // CreateFromAxisAngle takes its angle in radians.
            _worldPose.Orientation = TypeConversion.FromXNA(xna.Quaternion.CreateFromAxisAngle(TypeConversion.ToXNA(new Vector3(0, 1, 0)), rotationY));
            _kinematicEntity = kinematicEntity;
            _height = height;
            _width = width;
            // Length becomes the box's Z extent.
            _depth = length;
            _contactPort = contactPort;
            
            CreateFenceEntity();
        }

        void CreateFenceEntity()
        {
            // Field initializers run before any constructor body, so the default size of 1.0 x 0.3
            // x 0.4 and mass of 1000 apply unless the third constructor overwrote them.
            BoxShapeProperties boxShape = new BoxShapeProperties(
                _mass, 
                new Pose(new Vector3(0.0f, 0.0f, 0.0f)), 
                new Vector3(_width, _height, _depth));
        
            boxShape.Material = new MaterialProperties("matBase", 0.5f, 0.4f, 1.0f);
            boxShape.DiffuseColor = Color;
            boxShape.EnableContactNotifications = true;
            this.BoxShape = new BoxShape(boxShape);
            this.State.Pose = _worldPose;
            // The box is centred on its pose, so it is lifted by half its height: with height 0.3
            // at Y 0, the centre goes to Y 0.15 and the bottom rests at Y 0.
            this.State.Pose.Position = this.State.Pose.Position + new Vector3(0,_height/2,0);
            
        }

        bool _firstUpdate = true;

        /// <summary>
        /// Update
        /// </summary>
        public override void Update(FrameUpdate update)
        {
            if (_firstUpdate == true)
            {
                _firstUpdate = false;
                // PhysicsEntity exists only after Initialize, so the kinematic flag is applied on
                // the first frame instead of in the constructor.
                this.PhysicsEntity.IsKinematic = _kinematicEntity;
            }
            if (_changeColor == true) UpdateChangeColor();
            base.Update(update);
        }


        static double _maxColorStep = 30;
        /// <summary>
        /// Each step adds pi/30 to the sine's argument, so step k uses sin(k·pi/30).
        /// </summary>
        static double _colorStepDelta = Math.PI / _maxColorStep;
        
        void UpdateChangeColor()
        {
            if (_changeColor == false) return;

            // Step 0 saves the colour, steps 1 to 29 set the flash colour, and step 30 restores
            // the saved colour and stops, so one flash spans 31 updates. For example, step 15
            // gives sin(pi/2) = 1 (opaque white), while step 1 gives about 0.105.
            if (_colorStep < _maxColorStep && _colorStep > 0)
            {
                // changing colors
                double stepValue = _colorStep * _colorStepDelta;
                ColorValue v = Offset(stepValue);
                SetMeshColor(v);
                _colorStep++;

            }
            else if (_colorStep == 0)
            {
                _prevColor = GetMeshColor();
                _colorStep++;
            }
            else if (_colorStep == _maxColorStep)
            {
                _changeColor = false;
                _colorStep = 0;
                SetMeshColor(_prevColor);
            }
        }

         // helper to flip to different color
        static ColorValue Offset(double x)
        {
           // All four channels, alpha included, get the same value, so both brightness and opacity
           // follow the sine.
           return new ColorValue(Sin(x), Sin(x), Sin(x), Sin(x));
        }

        static float Sin(double x)
        {
            return (float)(Math.Sin(x));
        }

        void SetMeshColor(ColorValue color)
        {
            // Only the first material of the first mesh is changed and read back.
            this.Meshes[0].RenderingMaterials[0].DiffuseColor = color;
        }

        ColorValue GetMeshColor()
        {
            return this.Meshes[0].RenderingMaterials[0].DiffuseColor;
        }

        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            base.Initialize(device, physicsEngine);
            if (_contactPort != null)
            {
                // Contacts are reported because CreateFenceEntity enabled contact notifications on
                // the box shape.
                this.PhysicsEntity.SubscribeForContacts(_contactPort);
            }
        }

        /// <summary>
        /// A flash already past step 0 starts again at step 1, so the colour it saved is kept.
        /// </summary>
        public void ChangeColor()
        {
            _changeColor = true;
            if (_colorStep > 0)
                _colorStep = 1;
        }

        /// <summary>
        /// Texture
        /// </summary>
        [Description("Fence texture.")]
        public string Texture
        {
            get { return _texture; }
            set 
            { 
                _texture = value;
                // Also set as the asset default texture, so the renderer picks it up.
                State.Assets.DefaultTexture = value;
            }
        }

        /// <summary>
        /// Color
        /// </summary>
        [Description("Fence color.")]
        public Vector4 Color
        {
            get { return _color; }
            set { 
                _color = value; 
                this.BoxShape.State.DiffuseColor = value;}
        }

        float _height = 0.3f;
        float _width = 1.0f;
        float _depth = 0.4f;
        float _mass = 1000f;
        Vector4 _color = new Vector4(0.37f, 0.24f, 0.51f, 1.0f);
        string _texture = "";
    }
}
