/*
 * Describes a circular capture point on the map that loads from and saves to an XML "object"
 * element, keeps its bounds in step with its position and radius, and draws its sprite from a
 * texture. The Position and Radius setters clear a cached Rectangle, and the getter rebuilds it on
 * the next read. The Team setter also picks the sprite row. Intersects combines the cached box
 * with a distance test. The public fields declared after Intersects are only declared here, so
 * their values are set by code outside this class.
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

    public class EntityCapture : IEntity {
        /// <summary>
        /// Owning team as set through the Team property; Spectator is stored as Everyone.
        /// </summary>
        Team team = Team.Everyone;
        /// <summary>
        /// Cached bounding box. Rectangle.Empty marks it stale, and the Rectangle getter then
        /// rebuilds it from position and radius.
        /// </summary>
        Rectangle rect = Rectangle.Empty;

        public Team actingTeam = Team.Everyone;
        public Team currentTeam = Team.Everyone;
        /// <summary>
        /// Source region of the sprite in the texture. The Team setter moves its Y to 32, 64 or 96
        /// to pick a row, and X stays at 128.
        /// </summary>
        public Rectangle drawRectangle = new Rectangle(128, 0, 32, 32);
        public Vector2 drawOrigin = new Vector2(21, 32);

        [Category("Properties")]
        [Description("An internal description for this entity. This is its unique identifier.")]
        public String Name {
            get { return this.name; }
            set {
                if (value != "") {
                    this.name = value;
                }
            }
        }
        [Category("Properties")]
        [Description("The type of this entity.")]
        public String Type {
            get { return "Capture"; }
        }

        [Category("Appearance")]
        [Description("Position of the entity in the map.")]
        public Vector2 Position {
            // Coordinates are kept as whole numbers, so 10.7 is stored and returned as 10 and
            // Export writes integer values.
            get { return new Vector2((int)this.position.X, (int)this.position.Y); }
            set {
                this.position.X = (int)value.X;
                this.position.Y = (int)value.Y;
                // Invalidate the cached box so the next Rectangle read uses the new centre.
                this.rect = Rectangle.Empty;
            }
        }
        [Category("Appearance")]
        [Description("Radius of this capture point.")]
        public float Radius {
            get { return this.radius; }
            set {
                // Radius is truncated to int and size holds the diameter: 12.7 gives radius 12 and
                // size 24.
                this.radius = (int)value;
                this.size = (int)value * 2;
                this.rect = Rectangle.Empty;
            }
        }
        [Category("Appearance")]
        [Description("Letter that represents this capture point.")]
        public String Letter {
            get { return this.letter; }
            set {
                // Empty input is ignored, and longer input keeps only the first two characters, so
                // "ABC" becomes "AB".
                if (value.Length > 0)
                    this.letter = value.Substring(0, value.Length > 2 ? 2 : value.Length);
            }
        }
        [Category("Appearance")]
        [Description("The name of the location of this capture point.")]
        public String Location {
            get { return this.location; }
            // Trims to at most 30 characters; unlike Letter, an empty string is accepted.
            set { this.location = value.Substring(0, value.Length > 30 ? 30 : value.Length); }
        }
        [Category("Behavior")]
        [Description("The team to which the capture point belongs to before anyone else captures it. When the game starts, the team will already have this point. Set \"Everyone\" to make it null.")]
        public Team Team {
            get { return this.team; }
            set {
                // The sprite row is chosen before the value is checked, so it changes even when
                // the value is then rejected below.
                switch (value) {
                    case Team.TeamA: this.drawRectangle.Y = 32; break;
                    case Team.TeamB: this.drawRectangle.Y = 64; break;
                    default: this.drawRectangle.Y = 96; break;
                }
                bool allow = false;
                // Everyone and Spectator both collapse to Everyone. Any enum value above TeamB
                // returns early and leaves the stored team unchanged.
                if (value == Team.Everyone || value == Team.Spectator)
                    allow = true;
                else if (value > Team.TeamB)
                    return;
                if (allow)
                    this.team = Team.Everyone;
                else
                    this.team = value;
            }
        }

        [Browsable(false)]
        public Rectangle Rectangle {
            get {
                if (this.rect.IsEmpty) {
                    // Box centred on position with side equal to size: centre (100, 50) and radius
                    // 20 give (80, 30, 40, 40).
                    this.rect = new Rectangle((int)this.position.X - this.radius, (int)this.position.Y - this.radius, this.size, this.size);
                }
                return this.rect;
            }
            // An assigned box stands in for the cached one until Position or Radius next clears
            // it.
            set { this.rect = value; }
        }
        [Browsable(false)]
        public Color EditorColor {
            get { return Color.White; }
        }
        [Browsable(false)]
        public Rectangle EditorRectangle {
            get {
                return new Rectangle((int)this.position.X - 8, (int)this.position.Y - 8, 16, 16);
            }
        }

        public EntityCapture() { }

        public virtual IEntity Read(XmlNode node) {
            // The name, x and y attributes and the radius, team, letter and location elements are
            // all required; if one is missing, the indexer returns null and the access throws. An
            // empty name keeps the current one.
            this.Name = node.Attributes["name"].Value;
            this.Position = new Vector2(Single.Parse(node.Attributes["x"].Value, Variables.Constants.NumberCulture), Single.Parse(node.Attributes["y"].Value, Variables.Constants.NumberCulture));
            this.Radius = Int32.Parse(node["radius"].InnerText, Variables.Constants.NumberCulture);
            // Team is parsed as a byte and cast, which matches the byte value that Export writes.
            this.Team = (Team)Byte.Parse(node["team"].InnerText, Variables.Constants.NumberCulture);
            this.Letter = node["letter"].InnerText;
            this.Location = node["location"].InnerText;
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
            XmlElement letterNode = doc.CreateElement("letter");
            XmlElement locationNode = doc.CreateElement("location");
            XmlElement radiusNode = doc.CreateElement("radius");
            XmlElement ownerNode = doc.CreateElement("team");
            letterNode.InnerText = this.letter;
            locationNode.InnerText = this.location;
            radiusNode.InnerText = this.radius.ToString(Variables.Constants.NumberCulture);
            // Written as the enum's byte value so Read can parse it back with Byte.Parse.
            ownerNode.InnerText = ((byte)this.team).ToString(Variables.Constants.NumberCulture);
            e.AppendChild(letterNode);
            e.AppendChild(locationNode);
            e.AppendChild(radiusNode);
            e.AppendChild(ownerNode);
            return e;
        }

        public bool Intersects(BoundingRect rect) {
            // Both tests must pass: the box must overlap the cached Rectangle, and the distance
            // from this point's centre to the given rect's centre must be under the radius. A rect
            // that overlaps the box but whose centre lies outside the circle therefore does not
            // count.
            return rect.Intersects(this.Rectangle) && Vector2.Distance(this.position, rect.Center) < this.radius;
        }

        public HashSet<WorldChunk> chunks;

        public Vector2 position;
        public String name;
        public short index;

        string letter, location;
        int radius, size;

        public Light2D light;
        public EntityCaptureState state;
        public float limit;
        public float elapsed;
        public byte percentage;
        public List<long> activityStartingPlayers;

        public void Draw(SpriteBatch batch, Texture2D texture) {
            // Draws at position, rotated by drawRotation around drawOrigin, at scale 1, using the
            // sprite region picked by the Team setter.
            batch.Draw(texture, this.position, this.drawRectangle, Color.White, this.drawRotation, this.drawOrigin, 1, SpriteEffects.None, 0);
        }

        public float drawRotation;
    }

}
