/*
 * Describes a supply station placed at a centre point that can offer health, ammunition or both,
 * with XML load and save and sprite drawing. Its box is derived on each read from position and the
 * shared station constants. Rotation is kept in radians, and Angle exposes it in degrees.
 * CurrentPackage drives an optional Light2D: changing the package switches the light on or off and
 * sets its colour. Read and Export round-trip only the name, position and the two provide flags.
 */
namespace Telrerex.Engine {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml;
    using Krypton.Common;
    using Krypton.Lights;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    public class EntityStation : IEntity {
        /// <summary>
        /// Starts empty; Draw passes it unchanged as the source region of the texture.
        /// </summary>
        public Rectangle drawRectangle = Rectangle.Empty;
        /// <summary>
        /// Pivot for rotation in Draw, 16 pixels in from each edge of the sprite's top-left.
        /// </summary>
        public Vector2 origin = new Vector2(16, 16);
        private EntityStationType currentPackage;

        [Category("Properties"), Description("An internal description for this entity. This is its unique identifier.")]
        public String Name {
            get { return name; }
            set {
                if (value != "") {
                    name = value;
                }
            }
        }
        [Category("Properties"), Description("The type of this entity.")]
        public String Type {
            get { return "Station"; }
        }

        [Category("Appearance"), Description("Position of the entity in the map (this is the center point!).")]
        public Vector2 Position {
            // Truncated to whole numbers on set, so 10.9 is stored and returned as 10.
            get { return new Vector2((int)position.X, (int)position.Y); }
            set {
                position.X = (int)value.X;
                position.Y = (int)value.Y;
            }
        }

        [Category("Behavior"), Description("Does this station provide health to players?")]
        public bool ProvideHealth {
            get { return provideHealth; }
            set { provideHealth = value; }
        }
        [Category("Behavior"), Description("Does this station provide ammunition to players?")]
        public bool ProvideAmmo {
            get { return provideAmmo; }
            set { provideAmmo = value; }
        }

        [Browsable(false)]
        public Color Color {
            // White scaled to 30 percent on every channel, which gives a faint tint; assigned
            // values are discarded.
            get { return Color.White * 0.3f; }
            set { }
        }
        [Browsable(false)]
        public float Radius {
            get { return Consts.STATION_RADIUS; }
        }
        [Browsable(false)]
        public Rectangle Rectangle {
            get {
                // Rebuilt on each read, with position minus STATION_RADIUS as the top-left and
                // STATION_SIZE as both width and height.
                return new Rectangle((int)position.X - Consts.STATION_RADIUS, (int)position.Y - Consts.STATION_RADIUS, Consts.STATION_SIZE, Consts.STATION_SIZE);
            }
        }
        [Browsable(false)]
        public float Angle {
            // Degrees outside, radians inside: setting 90 stores about 1.5708 in rotation, which
            // Draw uses.
            get { return MathHelper.ToDegrees(rotation); }
            set { rotation = MathHelper.ToRadians(value); }
        }
        [Browsable(false)]
        public EntityStationType CurrentPackage {
            get { return currentPackage; }
            set {
                // An unchanged package does nothing, so repeated assignments never touch the
                // light. A new package is stored even when light is null.
                if (value != currentPackage) {
                    currentPackage = value;
                    if (light != null) {
                        // None turns the light off and every other value turns it on. Only Random,
                        // Health and Ammo set a colour, so any other value keeps the previous
                        // colour.
                        switch (value) {
                            case EntityStationType.None:
                                light.IsOn = false;
                                break;
                            default:
                                light.IsOn = true;

                                switch (value) {
                                    case EntityStationType.Random:
                                        light.Color = new Color(255, 192, 0);
                                        break;
                                    case EntityStationType.Health:
                                        light.Color = new Color(255, 48, 32);
                                        break;
                                    case EntityStationType.Ammo:
                                        light.Color = new Color(64, 128, 255);
                                        break;
                                }

                                break;
                        }
                    }
                }
            }
        }
        [Browsable(false)]
        public Color EditorColor {
            get { return Color.White; }
        }
        [Browsable(false)]
        public Rectangle EditorRectangle {
            get {
                return new Rectangle((int)position.X - 8, (int)position.Y - 8, 16, 16);
            }
        }

        public virtual IEntity Read(XmlNode node) {
            this.Name = node.Attributes["name"].Value;
            this.Position = new Vector2(Single.Parse(node.Attributes["x"].Value, Variables.Constants.NumberCulture), Single.Parse(node.Attributes["y"].Value, Variables.Constants.NumberCulture));
            // The health and ammo elements are required, and Boolean.Parse reads back the True or
            // False that Export writes. Rotation and package are not part of the saved data.
            this.ProvideHealth = Boolean.Parse(node["health"].InnerText);
            this.ProvideAmmo = Boolean.Parse(node["ammo"].InnerText);
            return this;
        }
        public virtual XmlElement Export(XmlDocument doc) {
            XmlElement e = doc.CreateElement("object");
            XmlAttribute name = doc.CreateAttribute("name");
            XmlAttribute type = doc.CreateAttribute("type");
            XmlAttribute x = doc.CreateAttribute("x");
            XmlAttribute y = doc.CreateAttribute("y");
            name.Value = this.Name;
            type.Value = this.Type.ToLower();
            x.Value = this.Position.X.ToString(Variables.Constants.NumberCulture);
            y.Value = this.Position.Y.ToString(Variables.Constants.NumberCulture);
            e.Attributes.Append(name);
            e.Attributes.Append(type);
            e.Attributes.Append(x);
            e.Attributes.Append(y);
            XmlElement health = doc.CreateElement("health");
            XmlElement ammo = doc.CreateElement("ammo");
            health.InnerText = this.ProvideHealth.ToString(Variables.Constants.NumberCulture);
            ammo.InnerText = this.ProvideAmmo.ToString(Variables.Constants.NumberCulture);
            e.AppendChild(health);
            e.AppendChild(ammo);
            return e;
        }

        public void Draw(SpriteBatch batch, Texture2D texture) {
            // Draws at the centre point, rotated by rotation around origin, at scale 1.
            batch.Draw(texture, this.position, this.drawRectangle, Color.White, this.rotation, this.origin, 1, SpriteEffects.None, 0);
        }
        public bool Intersects(BoundingRect rect) {
            // Box test only; Radius plays no part here.
            return rect.Intersects(this.Rectangle);
        }

        public HashSet<WorldChunk> chunks;

        public Vector2 position;
        public String name;
        public short index;

        public float elapsed;
        public bool provideHealth;
        public bool provideAmmo;

        public Light2D light;

        public float rotation;
    }

}
