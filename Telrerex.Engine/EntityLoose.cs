/*
 * A "Loose" map entity with a circular footprint, saved to XML with only its name and position.
 * Its bounding Rectangle is built on first read from position and radius and kept in rect. The
 * Position and Radius setters reset rect to Rectangle.Empty so the next read rebuilds it.
 * Intersects adds a centre-distance check to the box test, so only boxes whose centre lies inside
 * the circle count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Xml;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Krypton;
using Krypton.Common;
using Krypton.Lights;

namespace Telrerex.Engine
{
    public class EntityLoose : IEntity
    {
        /// <summary>
        /// size is always twice radius when both are set through the Radius setter.
        /// </summary>
        private int radius, size;
        /// <summary>
        /// Rectangle.Empty is used as the "needs rebuilding" marker for the Rectangle getter.
        /// </summary>
        private Rectangle rect = Rectangle.Empty;

        public HashSet<WorldChunk> chunks;

        public Vector2 position;
        public String name;
        public short index;
        public Light2D light;
        public EntityLooseType type;
        public EntityLooseState state;
        public Texture2D drawTexture;

        public Rectangle drawRectangle = new Rectangle(128, 0, 32, 32);
        public Vector2 drawOrigin = new Vector2(21, 32);

        public float drawRotation = 0f;

        #region Properties
        [Category("Properties"), Description("An internal description for this entity. This is its unique identifier.")]
        public String Name
        {
            get { return name; }
            set { if (value != "") { name = value; } }
        }

        [Category("Properties"), Description("The type of this entity.")]
        public String Type
        {
            get { return "Loose"; }
        }

        [Category("Appearance"), Description("Position of the entity in the map.")]
        public Vector2 Position
        {
            get { return new Vector2((int)position.X, (int)position.Y); }
            set { position.X = (int)value.X; position.Y = (int)value.Y; rect = Rectangle.Empty; }
        }

        [Category("Appearance"), Description("Radius of the entity in the map.")]
        public float Radius
        {
            get { return radius; }
            // The value is truncated first, so 7.6 gives radius 7 and size 14.
            set { radius = (int)value; size = (int)value * 2; rect = Rectangle.Empty; }
        }

        [Browsable(false)]
        public Rectangle Rectangle
        {
            get
            {
                // Position (40,40) with radius 10 gives (30,30,20,20). A box that really equals
                // Empty is simply rebuilt on every read.
                if (rect == Rectangle.Empty)
                {
                    rect = new Rectangle((int)position.X - radius, (int)position.Y - radius, size, size);
                }
                return rect;
            }
            set
            {
                // A value set here stays until the next Position or Radius change clears it.
                rect = value;
            }
        }
        [Browsable(false)]
        public Color EditorColor
        {
            get { return Color.White; }
        }
        [Browsable(false)]
        public Rectangle EditorRectangle
        {
            get { return new Rectangle((int)position.X - 8, (int)position.Y - 8, 16, 16); }
        }
        #endregion

        #region Functions
        /// <summary>
        /// Radius is not read from XML, so it stays 0 unless set elsewhere. With radius 0,
        /// Intersects is always false.
        /// </summary>
        public virtual IEntity Read(XmlNode node)
        {
            Name = node.Attributes["name"].Value;
            Position = new Vector2(
                Single.Parse(node.Attributes["x"].Value, Variables.Constants.NumberCulture),
                Single.Parse(node.Attributes["y"].Value, Variables.Constants.NumberCulture)
                );

            return this;
        }
        public virtual XmlElement Export(XmlDocument doc)
        {
            XmlElement e = doc.CreateElement("object");

            XmlAttribute nodeName = doc.CreateAttribute("name");
            XmlAttribute nodeType = doc.CreateAttribute("type");
            XmlAttribute nodeX = doc.CreateAttribute("x");
            XmlAttribute nodeY = doc.CreateAttribute("y");

            nodeName.Value = Name;
            nodeType.Value = Type.ToLower();
            nodeX.Value = Position.X.ToString(Variables.Constants.NumberCulture);
            nodeY.Value = Position.Y.ToString(Variables.Constants.NumberCulture);

            e.Attributes.Append(nodeName); e.Attributes.Append(nodeType); e.Attributes.Append(nodeX); e.Attributes.Append(nodeY);

            return e;
        }

        public bool Intersects(BoundingRect rect)
        {
            // The parameter hides the field rect. The test is strict, so with radius 10 at (0,0) a
            // box centred at (6,8), which is distance 10 away, does not count.
            return rect.Intersects(Rectangle) && Vector2.Distance(position, rect.Center) < radius;
        }

        public void Draw(SpriteBatch batch, Texture2D texture)
        {
            // Uses the same fixed source region and origin whatever the type or state.
            batch.Draw(texture, position, drawRectangle, Color.White, drawRotation, drawOrigin, 1f, SpriteEffects.None, 0);
        }
        #endregion
    }
}
