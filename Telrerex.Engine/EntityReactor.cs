/*
 * A capture-point ("Reactor") map entity with a circular radius, a short letter, a location name
 * and two explode options, all read from and written to XML. Like the loose entity, it caches its
 * bounding box in rect and clears the cache when Position or Radius changes. It also holds runtime
 * fields: state, timers, percentages, player lists and a light. This class only declares them, and
 * initialises just armedLightElapsed. Read and Export use the same child element names, so a saved
 * reactor reloads with the same settings. The letter and location limits are enforced on both
 * editor input and loaded data.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Krypton.Common;
using Krypton.Lights;

using Telrerex.Engine.Variables;
using System.Xml;
using System.ComponentModel;

namespace Telrerex.Engine
{
    public class EntityReactor : IEntity
    {
        public HashSet<WorldChunk> chunks;

        public Vector2 position;
        public string name;
        public short index;

        private string letter, location;
        private int radius, size;
        /// <summary>
        /// runExplodedEvent starts as true, while ticketRenewal defaults to false.
        /// </summary>
        private bool ticketRenewal, runExplodedEvent = true;
        private Rectangle rect = Rectangle.Empty;

        public EntityReactorState state;
        public bool alreadySwitched;
        public float activityLimit;
        public float activityElapsed, armedElapsed;
        public float lastBeepedArmedElapsed, lastBeepedArmedNext;
        public float lastBeepedAction;
        /// <summary>
        /// The initialiser applies only to armedLightElapsed; armedParticleElapsed starts at 0.
        /// </summary>
        public float armedParticleElapsed, armedLightElapsed = Consts.BASE_FLASH_LIMIT;
        public byte activityPercentage, armedPercentage;
        /// <summary>
        /// Neither list is created here, so both stay null until other code assigns them.
        /// </summary>
        public List<long> activityStartingPlayers;
        public List<long> activityPlayers;
        public Light2D light;

        /// <summary>
        /// Draw uses this as its source region, and nothing in this class sets it.
        /// </summary>
        public Rectangle drawRectangle = Rectangle.Empty;
        public Vector2 drawOrigin = new Vector2(16, 16);

        public float drawRotation = 0f;

        #region Properties
        [Category("Properties"), Description("An internal description for this entity. This is its unique identifier.")]
        public string Name
        {
            get { return name; }
            set { if (value != "") { name = value; } }
        }

        [Category("Properties"), Description("The type of this entity.")]
        public string Type
        {
            get { return "Reactor"; }
        }

        [Category("Appearance"), Description("Position of the entity in the map.")]
        public Vector2 Position
        {
            get { return new Vector2((int)position.X, (int)position.Y); }
            set { position.X = (int)value.X; position.Y = (int)value.Y; rect = Rectangle.Empty; }
        }

        [Category("Appearance"), Description("Radius of this capture point.")]
        public float Radius
        {
            get { return radius; }
            set { radius = (int)value; size = (int)value * 2; rect = Rectangle.Empty; }
        }

        [Category("Appearance"), Description("Letter that represents this capture point.")]
        public string Letter
        {
            get => letter;
            set
            {
                // An empty string is ignored and the old letter kept. Longer input is cut to two
                // characters, so "ABC" becomes "AB". Null throws on .Length.
                if (value.Length > 0)
                {
                    letter = value.Substring(0, value.Length > 2 ? 2 : value.Length);
                }
            }
        }

        [Category("Appearance"), Description("The name of the location of this capture point.")]
        public string Location
        {
            get => location;
            // Cut to 30 characters. An empty string is accepted, unlike Letter, and null throws.
            set => location = value.Substring(0, value.Length > 30 ? 30 : value.Length);
        }

        [Category("Behavior"), Description("Should this base replenish the ticket count of the Attacking team once it explodes?")]
        public bool TicketRenewal
        {
            get => ticketRenewal;
            set => ticketRenewal = value;
        }

        [Category("Behavior"), Description("Should this base trigger the API Event 'base_exploded()' once it explodes?")]
        public bool RunExplodedEvent
        {
            get => runExplodedEvent;
            set => runExplodedEvent = value;
        }

        [Browsable(false)]
        public Rectangle Rectangle
        {
            get
            {
                if (rect == Rectangle.Empty)
                {
                    // Built from the truncated integer position and radius. For example, (200,120)
                    // with radius 24 gives (176,96,48,48).
                    rect = new Rectangle((int)position.X - radius, (int)position.Y - radius, size, size);
                }
                return rect;
            }
            set => rect = value;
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
        public virtual IEntity Read(XmlNode node)
        {
            Name = node.Attributes["name"].Value;
            Position = new Vector2(
                float.Parse(node.Attributes["x"].Value, Constants.NumberCulture),
                float.Parse(node.Attributes["y"].Value, Constants.NumberCulture)
                );
            // Parsed as an integer, so "12.5" throws FormatException. It goes through the Radius
            // setter, which also sets size and clears the cached box.
            Radius = int.Parse(node["radius"].InnerText, Constants.NumberCulture);
            // An empty letter element is ignored by the setter, so a fresh reactor keeps a null
            // letter.
            Letter = node["letter"].InnerText;
            Location = node["location"].InnerText;
            // bool.Parse accepts "True" or "false" in any case. Export writes bool.ToString's
            // "True"/"False", so the values round-trip.
            TicketRenewal = bool.Parse(node["explode_renewal"].InnerText);
            RunExplodedEvent = bool.Parse(node["explode_event"].InnerText);

            return this;
        }
        public virtual XmlElement Export(XmlDocument doc)
        {
            XmlElement xNode = doc.CreateElement("object");

            XmlAttribute nodeName = doc.CreateAttribute("name");
            XmlAttribute nodeType = doc.CreateAttribute("type");
            XmlAttribute nodeX = doc.CreateAttribute("x");
            XmlAttribute nodeY = doc.CreateAttribute("y");

            XmlElement
                eLetter,
                eLocation,
                eRadius,
                eTicketRenewal,
                eExplodeEvent;

            nodeName.Value = Name;
            nodeType.Value = Type.ToLower();
            nodeX.Value = Position.X.ToString(Constants.NumberCulture);
            nodeY.Value = Position.Y.ToString(Constants.NumberCulture);

            xNode.Attributes.Append(nodeName); xNode.Attributes.Append(nodeType);
            xNode.Attributes.Append(nodeX); xNode.Attributes.Append(nodeY);

            eLetter = doc.CreateElement("letter");
            eLocation = doc.CreateElement("location");
            eRadius = doc.CreateElement("radius");
            eTicketRenewal = doc.CreateElement("explode_renewal");
            eExplodeEvent = doc.CreateElement("explode_event");

            eLetter.InnerText = letter;
            eLocation.InnerText = location;
            // Written as a whole number, matching the int.Parse in Read.
            eRadius.InnerText = radius.ToString(Constants.NumberCulture);
            eTicketRenewal.InnerText = ticketRenewal.ToString(Constants.NumberCulture);
            eExplodeEvent.InnerText = runExplodedEvent.ToString(Constants.NumberCulture);

            xNode.AppendChild(eLetter);
            xNode.AppendChild(eLocation);
            xNode.AppendChild(eRadius);
            xNode.AppendChild(eTicketRenewal);
            xNode.AppendChild(eExplodeEvent);

            return xNode;
        }

        public bool Intersects(BoundingRect rect)
        {
            // The same strict centre-inside-radius test as the loose entity. Radius 0 never
            // matches.
            return rect.Intersects(Rectangle) && Vector2.Distance(position, rect.Center) < radius;
        }

        public void Draw(SpriteBatch batch, Texture2D texture)
        {
            batch.Draw(texture, position, drawRectangle, Color.White, drawRotation, drawOrigin, 1f, SpriteEffects.None, 0);
        }
        #endregion
    }
}
