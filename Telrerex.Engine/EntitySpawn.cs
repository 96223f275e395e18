/*
 * Defines a map spawn point for one team. Its position is truncated to whole pixels, and its area
 * is a square of Consts.SPAWN_SIZE centered on that position. The Team setter silently ignores
 * teams that the current mode field does not allow. Read applies the saved team through that
 * setter, so mode should hold the intended game mode before Read runs. Read and Export round-trip
 * through an XML object node, where the team is stored as its byte value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Telrerex.Engine.Variables;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine
{
    public class EntitySpawn : IEntity
    {
        public HashSet<WorldChunk> chunks;
        public Vector2 position;
        public string name;
        public short index;

        public Team team;
        /// <summary>
        /// Consulted only by the Team setter. It has to be set before a team is assigned for that
        /// mode's filtering to apply.
        /// </summary>
        public GameMode mode;

        #region Accessors and IEntity members

        [Category("Properties")]
        [Description("An internal description for this entity. This is its unique identifier.")]
        public string Name { get { return name; } set { if (value != "") name = value; } }

        [Category("Properties")]
        [Description("The type of this entity.")]
        public string Type { get { return "Spawn"; } }

        [Category("Appearance")]
        [Description("Position of the entity in the map.")]
        public Vector2 Position { get { return new Vector2((int)position.X, (int)position.Y); } set { position.X = (int)value.X; position.Y = (int)value.Y; } }

        
		[Category("Behavior")]
        [Description("The team to which the spawn point belongs to. Members of the selected team will spawn here. If set to Spectator, the spawn point will be disabled.")]
        public Team Team { get { return team; } set { if ((value != Team.Everyone) && (value != Team.Spectator)) { switch (mode) { case GameMode.Deathmatch: if (value > Team.Spectator) return; break; case GameMode.TeamDeathmatch: case GameMode.Domination: case GameMode.BaseAttack: case GameMode.GunRace: if (value > Team.TeamB) return; break; } } team = value; } }
		
		[Browsable(false)]
        public float Radius { get { return Consts.SPAWN_RADIUS; } }
        [Browsable(false)]
        public Rectangle Rectangle { get { return new Rectangle((int)position.X - Consts.SPAWN_RADIUS, (int)position.Y - Consts.SPAWN_RADIUS, Consts.SPAWN_SIZE, Consts.SPAWN_SIZE); } }
        [Browsable(false)]
        public Color EditorColor { get { return Color.White; } }
        [Browsable(false)]
        public Rectangle EditorRectangle { get { return new Rectangle((int)position.X - 8, (int)position.Y - 8, 16, 16); } }

        #endregion

        #region Parsers

        public virtual IEntity Read(XmlNode node)
        {
            Name = node.Attributes["name"].Value;
            Position = new Vector2(
                float.Parse(node.Attributes["x"].Value, Constants.NumberCulture),
                float.Parse(node.Attributes["y"].Value, Constants.NumberCulture)
            );
            // The team is read as a byte and cast to Team. A value above 255 throws, and a
            // disallowed team is silently dropped by the setter.
            Team = (Team)byte.Parse(node["team"].InnerText, Constants.NumberCulture);

            return this;
        }

        public virtual XmlElement Export(XmlDocument doc)
        {
            XmlElement       _object = doc.CreateElement("object");
            XmlAttribute     _name   = doc.CreateAttribute("name"),
                             _type   = doc.CreateAttribute("type"),
                             _x      = doc.CreateAttribute("x"),
                             _y      = doc.CreateAttribute("y");
            XmlElement       _team   = doc.CreateElement("team");

            _name.Value = Name;
            _type.Value = Type.ToLower();
            _x.Value    = Position.X.ToString(Constants.NumberCulture);
            _y.Value    = Position.Y.ToString(Constants.NumberCulture);

            // Writes the team field as its number, the same form that Read parses back.
            _team.InnerText = ((byte)team).ToString(Constants.NumberCulture);

            _object.Attributes.Append(_name);
            _object.Attributes.Append(_type);
            _object.Attributes.Append(_x);
            _object.Attributes.Append(_y);

            _object.AppendChild(_team);

            return _object;
        }

        #endregion
    }
}
