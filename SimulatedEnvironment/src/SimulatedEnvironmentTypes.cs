/*
 * Describes the state of a simulated-environment service: camera eye and look-at positions, sun
 * direction and position, and texture files for the ground and sky, each a DataMember property
 * over a private field. A new state starts with all four coordinates at the origin and with
 * default texture names. Coordinate is a small mutable three-float vector with value equality and
 * culture-formatted text. The Entities list is reachable only through a get-only property without
 * a DataMember attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using W3C.Soap;
using engine = Microsoft.Robotics.Simulation.Engine;

namespace Microsoft.Robotics.Services.Simulation.SimulatedEnvironment
{
    /// <summary>
    /// Defines the content of the state and any data contracts associated
    /// </summary>
    [DataContract]
    [Description("The state of the simulated environment.")]
    public class SimulatedEnvironmentState
    {
        [DataMember]
        [Description("Camera look at point.")]
        public Coordinate CameraLookAtPoint
        {
            get { return _cameraLookAtPoint; }
            set { _cameraLookAtPoint = value; }
        }

        [DataMember]
        [Description("Camera eye position.")]
        public Coordinate CameraPosition
        {
            get { return _cameraPosition; }
            set { _cameraPosition = value; }
        }

        [DataMember]
        [Description("Texture file for ground.")]
        public string GroundTexture
        {
            get { return _groundTexture; }
            set { _groundTexture = value; }
        }

        [DataMember]
        [Description("Lighting cube texture file for sky.")]
        public string SkyLightingTexture
        {
            get { return _skyLightingTexture; }
            set { _skyLightingTexture = value; }
        }

        [DataMember]
        [Description("Visual cube texture file for sky.")]
        public string SkyVisualTexture
        {
            get { return _skyVisualTexture; }
            set { _skyVisualTexture = value; }
        }

        [DataMember]
        [Description("Direction for sunbeam.")]
        public Coordinate SunDirection
        {
            get { return _sunDirection; }
            set { _sunDirection = value; }
        }

        [DataMember]
        [Description("Position for sun.")]
        public Coordinate SunPosition
        {
            get { return _sunPosition; }
            set { _sunPosition = value; }
        }
        /// <summary>
        /// Created with the state and never reassigned, since Entities has no setter; callers add
        /// to and remove from this one list.
        /// </summary>
        List<engine.VisualEntity> _entities = new List<engine.VisualEntity>();
        /// <summary>
        /// Each coordinate field gets its own instance, so setting X on one state's camera changes
        /// neither another state nor the shared Zero.
        /// </summary>
        Coordinate _cameraLookAtPoint = new Coordinate();
        Coordinate _cameraPosition = new Coordinate();
        Coordinate _sunDirection = new Coordinate();
        Coordinate _sunPosition = new Coordinate();
        /// <summary>
        /// Default texture file names, kept until a caller assigns others through the matching
        /// properties.
        /// </summary>
        string _groundTexture = "WoodFloor.dds";
        string _skyVisualTexture = "sky.dds";
        string _skyLightingTexture = "sky_diff.dds";

        public List<engine.VisualEntity> Entities
        {
            get { return _entities; }
        }
    }

    /// <summary>
    /// We should avoid the coupling to the SimulationEngine and promote
    /// broader adoption of this service. Also it's a very simple object!
    /// </summary>
    [DataContract]
    public class Coordinate
    {
        float _x, _y, _z;
        /// <summary>
        /// Chains to the three-float constructor so a new coordinate starts at the origin.
        /// </summary>
        public Coordinate() : this(0f,0f,0f) { }
        public Coordinate(float x, float y, float z) { _x = x; _y = y; _z = z; }
        [DataMember]
        public float X { get { return _x; } set { _x = value; } }
        [DataMember]
        public float Y { get { return _y; } set { _y = value; } }
        [DataMember]
        public float Z { get { return _z; } set { _z = value; } }

        /// <summary>
        /// Compares components with exact float equality, so values that differ only by rounding
        /// are unequal; other must not be null.
        /// </summary>
        public bool Equals(Coordinate other)
        {
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            bool equals = false;
            // A null or non-Coordinate argument leaves equals false.
            if (obj != null && obj is Coordinate)
            {
                equals = Equals((Coordinate)obj);
            }
            return equals;
        }

        /// <summary>
        /// Convert this coord into something we can read
        /// </summary>
        public override string ToString()
        {
            // Uses the current culture, so 1.5 prints as 1.5 under en-US but 1,5 under de-DE;
            // doubled braces emit literal ones, giving {X:1.5 Y:2 Z:3}.
            CultureInfo culture = CultureInfo.CurrentCulture;
            return String.Format(culture, "{{X:{0} Y:{1} Z:{2}}}",
                    X.ToString(culture), Y.ToString(culture), Z.ToString(culture));
        }

        /// <summary>
        /// Built once for the type; Zero returns this same instance on every call.
        /// </summary>
        static Coordinate _zero = new Coordinate(0, 0, 0);
        public static Coordinate Zero { get { return _zero; } }
    }
}
