/*
 * A capture-the-flag entity that is read from and written to an XML "object" element and drawn as
 * two sprites: the flag at position and its base at positionBase. Setting Position keeps the exact
 * value in positionBase and a truncated whole-pixel copy in position. As a result, Draw and
 * Rectangle use integer coordinates while DrawBase and RectangleBase use the unrounded point. The
 * Team setter accepts only TeamA or TeamB, and it chooses which row of the sprite sheet the flag
 * is drawn from. Export saves the truncated Position, so fractional coordinates do not survive a
 * save and reload.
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
    public class EntityFlag : IEntity
    {
        public const int FLAG_SIZE = 32;
        public const int FLAG_RADIUS = 16;

        /// <summary>
        /// The Team setter cannot assign Everyone. A flag whose team is never set keeps this value,
        /// and drawRectangle.Y stays 0.
        /// </summary>
        private Team team = Team.Everyone;

        public HashSet<WorldChunk> chunks;

        public Vector2 position;
        public string name;
        public short index;
        public EntityFlagState state;
        public byte player;
        public Light2D light;

        /// <summary>
        /// The source region in the sheet for the flag. Only Y changes, through the Team setter, to
        /// 32 or 64.
        /// </summary>
        public Rectangle drawRectangle = new Rectangle(128, 0, 32, 32);
        public Rectangle drawRectangleBase = new Rectangle(128, 128, 32, 32);
        /// <summary>
        /// The point of the sprite placed on position; drawRotation turns the sprite around it.
        /// </summary>
        public Vector2 drawOrigin = new Vector2(21, 32);
        public Vector2 drawOriginBase = new Vector2(16, 16);

        public float drawRotation = 0f;
        public float drawRotationBase = 0f;

        #region Properties
        [Category("Properties"), Description("An internal description for this entity. This is its unique identifier.")]
        public String Name
        {
            get { return name; }
            // An empty string is ignored and the old name kept. Null is not equal to "", so it is
            // assigned.
            set { if (value != "") { name = value; } }
        }

        [Category("Properties"), Description("The type of this entity.")]
        public String Type
        {
            get { return "Flag"; }
        }

        [Category("Appearance"), Description("Position of the entity in the map.")]
        public Vector2 Position
        {
            // Casting to int truncates toward zero, so (12.7, -3.4) becomes (12, -3).
            get { return new Vector2((int)position.X, (int)position.Y); }
            set {
                // positionBase keeps the unrounded value for the base sprite and RectangleBase.
                positionBase = value;
                position.X = (int)value.X;
                position.Y = (int)value.Y;
            }
        }
        public Vector2 positionBase { get; private set; }

        [Category("Appearance"), Description("Radius of this flag.")]
        public float Radius
        {
            get { return FLAG_RADIUS; }
        }

        [Category("Behavior"), Description("The team to which the flag belongs to. It must belong to one of the two teams in-game.")]
        public Team Team
        {
            get { return team; }
            set
            {
                // Any other value, including Everyone, is dropped without changing team or the
                // sprite row.
                if (value != Team.TeamA && value != Team.TeamB)
                {
                    return;
                }

                team = value;

                switch (team)
                {
                    // Flag's sprite starts in Y=32
                    case Team.TeamA: drawRectangle.Y = FLAG_SIZE; break;
                    // Flag's sprite starts in Y=64
                    case Team.TeamB: drawRectangle.Y = FLAG_SIZE * 2; break;
                }
            }
        }

        [Browsable(false)]
        public Rectangle Rectangle
        {
            // A 32×32 box centred on the truncated position. Position (100,50) gives
            // (84,34,32,32).
            get { return new Rectangle((int)position.X - EntityFlag.FLAG_RADIUS, (int)position.Y - EntityFlag.FLAG_RADIUS, EntityFlag.FLAG_SIZE, EntityFlag.FLAG_SIZE); }
        }
        [Browsable(false)]
        public BoundingRect RectangleBase
        {
            // The same box, but in floating point around the unrounded positionBase.
            get { return new BoundingRect(positionBase.X - EntityFlag.FLAG_RADIUS, positionBase.Y - EntityFlag.FLAG_RADIUS, EntityFlag.FLAG_SIZE, EntityFlag.FLAG_SIZE); }
        }

        [Browsable(false)]
        public Color EditorColor
        {
            get { return Color.White; }
        }
        [Browsable(false)]
        public Rectangle EditorRectangle
        {
            // A 16×16 box centred on position. FLAG_RADIUS serves as its width here.
            get { return new Rectangle((int)position.X - 8, (int)position.Y - 8, EntityFlag.FLAG_RADIUS, EntityFlag.FLAG_RADIUS); }
        }
        #endregion

        #region Functions
        public virtual IEntity Read(XmlNode node)
        {
            // Needs name, x and y attributes and a team child element. A missing one gives a null
            // and throws on .Value or .InnerText, and unparsable numbers throw FormatException.
            Name = node.Attributes["name"].Value;
            Position = new Vector2(
                Single.Parse(node.Attributes["x"].Value, Variables.Constants.NumberCulture),
                Single.Parse(node.Attributes["y"].Value, Variables.Constants.NumberCulture)
                );
            // The stored byte is cast to Team. A value other than TeamA or TeamB is silently
            // ignored by the setter.
            Team = (Team)Byte.Parse(node["team"].InnerText, Variables.Constants.NumberCulture);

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

            XmlElement teamNode;

            teamNode = doc.CreateElement("team");
            // Writes the raw field. For a flag that was never given a team, this is Everyone's
            // byte, which Read would then ignore.
            teamNode.InnerText = ((byte)team).ToString(Variables.Constants.NumberCulture);
            e.AppendChild(teamNode);

            return e;
        }

        public bool Intersects(BoundingRect rect)
        {
            // Only a box test against the integer Rectangle; the flag has no circular check.
            return rect.Intersects(Rectangle);
        }

        public void Draw(SpriteBatch batch, Texture2D texture)
        {
            batch.Draw(texture, position, drawRectangle, Color.White, drawRotation, drawOrigin, 1f, SpriteEffects.None, 0);
        }
        public void DrawBase(SpriteBatch batch, Texture2D texture)
        {
            // Draws the base at the unrounded point with its own source region and centred origin.
            batch.Draw(texture, positionBase, drawRectangleBase, Color.White, drawRotationBase, drawOriginBase, 1f, SpriteEffects.None, 0);
        }
        #endregion
    }
}
