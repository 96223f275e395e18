/*
 * Wraps a Krypton Light2D as a map entity that the editor can change through browsable properties.
 * Most properties read and write the wrapped light directly: angles are shown in degrees but
 * stored in radians, positions are truncated to whole pixels, and Range is capped at
 * LIGHT_RANGE_MAX. Read replaces the light with one built from an XML object node, then applies
 * the optional enabled flag and the required blink and rotate settings. Export writes the same
 * element and attribute names, so Read and Export have to change together. Every light-backed
 * property dereferences light, so Read must run, or light must be assigned, before they are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Telrerex.Engine.Variables;
using Krypton.Lights;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Engine
{
    public class EntityLight : IEntity
    {
        /// <summary>
        /// Upper bound applied by the Range and Radius setters. For example, 15000 is stored as
        /// 10000. No lower bound is applied.
        /// </summary>
        public const float LIGHT_RANGE_MAX = 10000;

        public HashSet<WorldChunk> chunks;
        /// <summary>
        /// Backing field for Name. Because the setter skips empty strings, this keeps its earlier
        /// value (null at first) when "" is assigned.
        /// </summary>
        public string name;
        public short index;

        /// <summary>
        /// The blink and rotate settings live only in these fields, not in the Light2D. HasEffects
        /// reads the fields directly.
        /// </summary>
        public bool blink;
        public bool rotate;
        public bool rotateInverted;
        public float blinkSpeed;
        public float blinkElapsed;
        public float rotateSpeed;

        public Light2D light;

        [Category("Properties")]
        [Description("An internal description for this entity. This is its unique identifier.")]
        public string Name { get { return name; } set { if (value != "") name = value; } }

        [Category("Properties")]
        [Description("The type of this entity.")]
        public string Type { get { return "Light"; } }

        [Category("Appearance")]
        [Description("Position of the entity in the map.")]
        public Vector2 Position { get { return new Vector2((int)light.X, (int)light.Y); } set { light.X = (int)value.X; light.Y = (int)value.Y; } }
        [Category("Appearance")]
        [Description("The angle to which the light is facing, in degrees.")]
        public float Angle { get { return MathHelper.ToDegrees(light.Angle); } set { light.Angle = MathHelper.ToRadians(value); } }
        [Category("Appearance")]
        [Description("The angle that sets how much the light can cover, in degrees.")]
        public float FOV { get { return MathHelper.ToDegrees(light.Fov); } set { light.Fov = MathHelper.ToRadians(value); } }
        [Category("Appearance")]
        [Description("The intensity of this light. Range of values: 0 - 1.")]
        public float Intensity { get { return light.Intensity; } set { light.Intensity = value; } }
        [Category("Appearance")]
        [Description("The range of this light.")]
        public float Range { get { return light.Range; } set { light.Range = Math.Min(value, LIGHT_RANGE_MAX); } }
        [Category("Appearance")]
        [Description("The red amount of this light. Range of values: 0 - 255.")]
        public Color Color { get { return light.Color; } set { light.Color = value; } }
        [Category("Appearance")]
        [Description("Determines if the light is on or off.")]
        public bool Enabled { get { return light.IsOn; } set { light.IsOn = value; } }

        [Category("Effects")]
        [Description("Does the light have a blinking effect?")]
        public bool Blink { get { return blink; } set { blink = value; } }
        [Category("Effects")]
        [Description("The interval (in seconds) between the blinking.")]
        public float BlinkSpeed { get { return blinkSpeed; } set { blinkSpeed = value; } }
        [Category("Effects")]
        [Description("Does the light rotate?")]
        public bool Rotate { get { return rotate; } set { rotate = value; } }
        [Category("Effects")]
        [Description("The speed (in degrees) in which the light rotates.")]
        public float RotateSpeed { get { return rotateSpeed; } set { rotateSpeed = value; } }
        [Category("Effects")]
        [Description("Determines the direction in which the light rotates (true = counter-clockwise).")]
        public bool RotateInverted { get { return rotateInverted; } set { rotateInverted = value; } }
		[Browsable(false)]
        public float Radius { get { return Range; } set { Range = value; } }
        [Browsable(false)]
        public Rectangle Rectangle { get { return light.Bounds.ToRectangle(); } }
        [Browsable(false)]
        public Color EditorColor { get { return Color.White; } }
        [Browsable(false)]
        public Rectangle EditorRectangle { get { return new Rectangle((int)light.X - 8, (int)light.Y - 8, 16, 16); } }
        [Browsable(false)]
        public Texture2D Texture { get { return light.Texture; } set { light.Texture = value; } }

        public virtual IEntity Read(XmlNode node)
        {
            // Goes through the Name setter, so an empty name attribute leaves name unchanged. A
            // missing attribute throws NullReferenceException.
            Name = node.Attributes["name"].Value;

            // The object initializer builds a new Light2D, which replaces any existing one. x and
            // y are XML attributes. The color channels are child elements parsed as bytes, so a
            // value outside 0–255 throws OverflowException. Angle and fov are stored in degrees in
            // the file. Range is assigned to the Light2D directly here, not through the Range
            // property.
            light = new Light2D()
            {
                Position = new Vector2(
                    float.Parse(node.Attributes["x"].Value, Constants.NumberCulture),
                    float.Parse(node.Attributes["y"].Value, Constants.NumberCulture)
                ),
                Color = new Color(
                    byte.Parse(node["color"]["r"].InnerText, Constants.NumberCulture),
                    byte.Parse(node["color"]["g"].InnerText, Constants.NumberCulture),
                    byte.Parse(node["color"]["b"].InnerText, Constants.NumberCulture),
                    byte.Parse(node["color"]["a"].InnerText, Constants.NumberCulture)
                ),
                Angle = MathHelper.ToRadians(float.Parse(node["angle"].InnerText, Constants.NumberCulture)),
                Fov = MathHelper.ToRadians(float.Parse(node["fov"].InnerText, Constants.NumberCulture)),
                Intensity = float.Parse(node["intensity"].InnerText, Constants.NumberCulture),
                Range = float.Parse(node["range"].InnerText, Constants.NumberCulture),
            };

            // The enabled element is optional. When it is absent, IsOn keeps whatever value the
            // new Light2D starts with.
            if (node["enabled"] != null) Enabled = bool.Parse(node["enabled"].InnerText);

            // The effects, rotate and blink elements and their attributes are required here. Any
            // of them missing throws NullReferenceException. bool.Parse takes "True" or "false" in
            // any letter case.
            Rotate = bool.Parse(node["effects"]["rotate"].Attributes["enabled"].Value);
            RotateSpeed = float.Parse(node["effects"]["rotate"]["speed"].InnerText, Constants.NumberCulture);
            RotateInverted = bool.Parse(node["effects"]["rotate"].Attributes["inverted"].Value);
            Blink = bool.Parse(node["effects"]["blink"].Attributes["enabled"].Value);
            BlinkSpeed = float.Parse(node["effects"]["blink"]["speed"].InnerText, Constants.NumberCulture);

            return this;
        }

        /// <summary>
        /// Builds an object element with name, lowercase type ("light"), x and y attributes, and
        /// children for angle, color, effects, fov, intensity, range and enabled. The child order
        /// differs from the order Read uses, which is harmless because Read looks each child up by
        /// name.
        /// </summary>
        public virtual XmlElement Export(XmlDocument doc)
        {
            XmlElement       _object = doc.CreateElement("object");
            XmlAttribute     _name   = doc.CreateAttribute("name");
            XmlAttribute     _type   = doc.CreateAttribute("type");
            XmlAttribute     _x      = doc.CreateAttribute("x");
            XmlAttribute     _y      = doc.CreateAttribute("y");

            _name.Value = this.Name;
            _type.Value = this.Type.ToLower();
            // Position is already truncated, so x and y are written as whole numbers such as "12".
            _x.Value = this.Position.X.ToString(Constants.NumberCulture);
            _y.Value = this.Position.Y.ToString(Constants.NumberCulture);

            _object.Attributes.Append(_name);
            _object.Attributes.Append(_type);
            _object.Attributes.Append(_x);
            _object.Attributes.Append(_y);

            XmlElement       _angle  = doc.CreateElement("angle");
            XmlElement       _color  = doc.CreateElement("color");
                XmlElement       _r  = doc.CreateElement("r");
                XmlElement       _g  = doc.CreateElement("g");
                XmlElement       _b  = doc.CreateElement("b");
                XmlElement       _a  = doc.CreateElement("a");
            XmlElement       _fov    = doc.CreateElement("fov");
            XmlElement       _inte   = doc.CreateElement("intensity");
            XmlElement       _range  = doc.CreateElement("range");
            XmlElement       _enabledL = doc.CreateElement("enabled");
            XmlElement       _effects= doc.CreateElement("effects");
                XmlElement       _blink  = doc.CreateElement("blink");
                // There are two elements named speed, one under blink and one under rotate. Read
                // tells them apart by their parent.
                XmlElement       _bSped  = doc.CreateElement("speed");
                XmlElement       _rotate = doc.CreateElement("rotate");
                XmlElement       _rSped  = doc.CreateElement("speed");
        
                XmlAttribute     _bEnabl = doc.CreateAttribute("enabled");
                XmlAttribute     _rEnabl = doc.CreateAttribute("enabled");
                XmlAttribute     _rInver = doc.CreateAttribute("inverted");

            // Angle and FOV are written in degrees, matching Read, which converts them back to
            // radians.
            _angle.InnerText = this.Angle.ToString(Constants.NumberCulture);
            _fov.InnerText = this.FOV.ToString(Constants.NumberCulture);
            _inte.InnerText = this.Intensity.ToString(Constants.NumberCulture);
            _range.InnerText = this.Range.ToString(Constants.NumberCulture);
            // bool.ToString with a format provider still gives "True" or "False", which bool.Parse
            // in Read accepts.
            _enabledL.InnerText = this.Enabled.ToString(Constants.NumberCulture);

            _r.InnerText = this.Color.R.ToString(Constants.NumberCulture);
            _g.InnerText = this.Color.G.ToString(Constants.NumberCulture);
            _b.InnerText = this.Color.B.ToString(Constants.NumberCulture);
            _a.InnerText = this.Color.A.ToString(Constants.NumberCulture);

            _bEnabl.Value = this.Blink.ToString(Constants.NumberCulture);
            _bSped.InnerText = this.BlinkSpeed.ToString(Constants.NumberCulture);
            _rEnabl.Value = this.Rotate.ToString(Constants.NumberCulture);
            _rInver.Value = this.RotateInverted.ToString(Constants.NumberCulture);
            _rSped.InnerText = this.RotateSpeed.ToString(Constants.NumberCulture);

            _color.AppendChild(_r);
            _color.AppendChild(_g);
            _color.AppendChild(_b);
            _color.AppendChild(_a);

            _blink.AppendChild(_bSped);
            _blink.Attributes.Append(_bEnabl);
            
            _rotate.AppendChild(_rSped);
            _rotate.Attributes.Append(_rEnabl);
            _rotate.Attributes.Append(_rInver);

            _effects.AppendChild(_blink);
            _effects.AppendChild(_rotate);

            _object.AppendChild(_angle);
            _object.AppendChild(_color);
            _object.AppendChild(_effects);
            _object.AppendChild(_fov);
            _object.AppendChild(_inte);
            _object.AppendChild(_range);
            _object.AppendChild(_enabledL);

            return _object;
        }

        /// <summary>
        /// Returns true when blinking, rotating, or both are switched on. Speeds and the inverted
        /// flag are not checked.
        /// </summary>
        public bool HasEffects()
        {
            if (this.blink || this.rotate) return true;
            return false;
        }
    }
}
