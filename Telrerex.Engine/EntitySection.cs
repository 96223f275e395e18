/*
 * Describes a rectangular map region that records which teams may stay in it and multipliers for
 * player and bullet speed, with XML load and save. All geometry lives in the single rect field.
 * Position, PositionTL and Size are views onto it, and Position is the centre, so Size must be set
 * before Position for the centre to land correctly. Team permissions are kept as a set of Team
 * values behind the four Allow properties. Those properties go through ChangeAllowValue, and Read
 * and Export round-trip them.
 */
namespace Telrerex.Engine {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml;
    using Krypton.Common;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    public class EntitySection : IEntity {

        #region Fields
        /// <summary>
        /// Holds the teams whose Allow property is true. The four AllowTeam getters and
        /// CheckAllowValue read it, and within this class only ChangeAllowValue changes it.
        /// </summary>
        public HashSet<Team> allowedTeams = new HashSet<Team>();
        /// <summary>
        /// The default of 1 leaves speed unchanged. Read keeps the current value when the XML has
        /// no player_speed_mod element; bullet_speed_mod works the same way for the next field.
        /// </summary>
        public float playerSpeedModifier = 1f;
        public float bulletSpeedModifier = 1f;
        #endregion

        #region Properties
        [Category("Properties"), Description("An internal description for this entity. This is its unique identifier.")]
        public String Name {
            get { return this.name; }
            set {
                // An empty string is ignored, leaving the current name.
                if (value != "") {
                    this.name = value;
                }
            }
        }
        [Category("Properties"), Description("The type of this entity.")]
        public String Type {
            get { return "Section"; }
        }

        [Category("Appearance"), Description("Position of the entity in the map.")]
        public Vector2 Position {
            // Reports the centre of rect as X + Width / 2 with integer division, so a box at X 150
            // with width 101 reports 200.
            get { return new Vector2(this.rect.Center.X, this.rect.Center.Y); }
            set {
                // Places the centre using the current Width and Height: width 100 and x 200 give
                // rect.X 150. A later change to Size keeps the top-left fixed and so shifts the
                // centre.
                this.rect.X = (int)(value.X - this.rect.Width / 2);
                this.rect.Y = (int)(value.Y - this.rect.Height / 2);
            }
        }
        [Category("Appearance"), Description("Position of the entity in the map (this is Top and Left coordinates!).")]
        public Vector2 PositionTL {
            get { return new Vector2(this.rect.X, this.rect.Y); }
            set {
                // Moves the top-left corner directly and leaves the size unchanged.
                this.rect.X = (int)value.X;
                this.rect.Y = (int)value.Y;
            }
        }
        [Category("Appearance"), Description("Size of the section.")]
        public Vector2 Size {
            get { return new Vector2(this.rect.Width, this.rect.Height); }
            set {
                // Fractional sizes are truncated, and the top-left corner stays where it is.
                this.rect.Width = (int)value.X;
                this.rect.Height = (int)value.Y;
            }
        }

        [Category("Behavior"), Description("Determines if members of Team A can remain on this section.")]
        public bool AllowTeamA {
            get { return this.allowedTeams.Contains(Team.TeamA); }
            set { ChangeAllowValue(Team.TeamA, value); }
        }
        [Category("Behavior"), Description("Determines if members of Team B can remain on this section.")]
        public bool AllowTeamB {
            get { return this.allowedTeams.Contains(Team.TeamB); }
            set { ChangeAllowValue(Team.TeamB, value); }
        }
        [Category("Behavior"), Description("Determines if members of Team C can remain on this section.")]
        public bool AllowTeamC {
            get { return this.allowedTeams.Contains(Team.TeamC); }
            set { ChangeAllowValue(Team.TeamC, value); }
        }
        [Category("Behavior"), Description("Determines if members of Team D can remain on this section.")]
        public bool AllowTeamD {
            get { return this.allowedTeams.Contains(Team.TeamD); }
            set { ChangeAllowValue(Team.TeamD, value); }
        }

        [Category("Behavior"), Description("Multiplies a player's speed by this number (float).")]
        public float PlayerSpeedModifier {
            get { return this.playerSpeedModifier; }
            set { this.playerSpeedModifier = value; }
        }
        [Category("Behavior"), Description("Multiplies a bullet's speed by this number (float).")]
        public float BulletSpeedModifier {
            get { return this.bulletSpeedModifier; }
            set { this.bulletSpeedModifier = value; }
        }

        [Browsable(false)]
        public float Radius {
            // A section has no circular extent, so the radius is reported as 0.
            get { return 0; }
        }
        [Browsable(false)]
        public Rectangle Rectangle {
            get { return this.rect; }
            set { this.rect = value; }
        }
        [Browsable(false)]
        public Color EditorColor {
            get { return Color.White; }
        }
        [Browsable(false)]
        public Rectangle EditorRectangle {
            // A fixed 16 by 16 marker centred on the section, whatever the section's size.
            get { return new Rectangle(this.rect.Center.X - 8, this.rect.Center.Y - 8, 16, 16); }
        }
        #endregion

        public HashSet<WorldChunk> chunks;

        /// <summary>
        /// A set of long values that starts empty; none of this class's methods reads or changes
        /// it.
        /// </summary>
        public HashSet<long> players = new HashSet<long>();

        public String name;
        public short index;
        public Rectangle rect;

        public virtual IEntity Read(XmlNode node) {
            this.Name = node.Attributes["name"].Value;
            // Size must come before Position because the Position setter offsets by half the
            // current width and height. In the other order, the centre would be placed using the
            // old size.
            this.Size = new Vector2(Int32.Parse(node["width"].InnerText, Variables.Constants.NumberCulture), Int32.Parse(node["height"].InnerText, Variables.Constants.NumberCulture));
            this.Position = new Vector2(Single.Parse(node.Attributes["x"].Value, Variables.Constants.NumberCulture), Single.Parse(node.Attributes["y"].Value, Variables.Constants.NumberCulture));
            // The allow element and its a, b, c and d children are required. Boolean.Parse accepts
            // True or False in any letter case, which covers what Export writes.
            this.AllowTeamA = Boolean.Parse(node["allow"]["a"].InnerText);
            this.AllowTeamB = Boolean.Parse(node["allow"]["b"].InnerText);
            this.AllowTeamC = Boolean.Parse(node["allow"]["c"].InnerText);
            this.AllowTeamD = Boolean.Parse(node["allow"]["d"].InnerText);
            // The speed elements are optional. When one is absent, the property is reassigned its
            // own current value, which is 1 for a fresh section.
            this.PlayerSpeedModifier = node["player_speed_mod"] != null ? Single.Parse(node["player_speed_mod"].InnerText, Variables.Constants.NumberCulture) : this.playerSpeedModifier;
            this.BulletSpeedModifier = node["bullet_speed_mod"] != null ? Single.Parse(node["bullet_speed_mod"].InnerText, Variables.Constants.NumberCulture) : this.bulletSpeedModifier;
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
            // x and y hold the centre, matching how Read passes them to Position.
            x.Value = this.Position.X.ToString(Variables.Constants.NumberCulture);
            y.Value = this.Position.Y.ToString(Variables.Constants.NumberCulture);
            e.Attributes.Append(name);
            e.Attributes.Append(type);
            e.Attributes.Append(x);
            e.Attributes.Append(y);
            XmlElement widthNode = doc.CreateElement("width");
            XmlElement heightNode = doc.CreateElement("height");
            XmlElement allow = doc.CreateElement("allow");
            XmlElement A = doc.CreateElement("a");
            XmlElement B = doc.CreateElement("b");
            XmlElement C = doc.CreateElement("c");
            XmlElement D = doc.CreateElement("d");
            XmlElement playerSpeedMod = doc.CreateElement("player_speed_mod");
            XmlElement bulletSpeedMod = doc.CreateElement("bullet_speed_mod");
            // Width and height come from Size and are written as whole numbers, because rect holds
            // ints.
            widthNode.InnerText = this.Size.X.ToString(Variables.Constants.NumberCulture);
            heightNode.InnerText = this.Size.Y.ToString(Variables.Constants.NumberCulture);
            A.InnerText = this.AllowTeamA.ToString(Variables.Constants.NumberCulture);
            B.InnerText = this.AllowTeamB.ToString(Variables.Constants.NumberCulture);
            C.InnerText = this.AllowTeamC.ToString(Variables.Constants.NumberCulture);
            D.InnerText = this.AllowTeamD.ToString(Variables.Constants.NumberCulture);
            playerSpeedMod.InnerText = this.PlayerSpeedModifier.ToString(Variables.Constants.NumberCulture);
            bulletSpeedMod.InnerText = this.BulletSpeedModifier.ToString(Variables.Constants.NumberCulture);
            allow.AppendChild(A);
            allow.AppendChild(B);
            allow.AppendChild(C);
            allow.AppendChild(D);
            e.AppendChild(widthNode);
            e.AppendChild(heightNode);
            e.AppendChild(allow);
            e.AppendChild(playerSpeedMod);
            e.AppendChild(bulletSpeedMod);
            return e;
        }

        public bool Intersects(BoundingRect rect) {
            // Only the box is tested; unlike a capture point, there is no radius check.
            return rect.Intersects(this.Rectangle);
        }

        public void ChangeAllowValue(Team team, bool value) {
            // Adds or removes the team only when its membership actually changes, so repeated
            // calls with the same value leave the set as it is.
            if (value && !this.allowedTeams.Contains(team))
                this.allowedTeams.Add(team);
            else if (!value && this.allowedTeams.Contains(team))
                this.allowedTeams.Remove(team);
        }
        public bool CheckAllowValue(Team team) {
            // Same test as the AllowTeam getters, but it takes any Team value, including ones that
            // have no Allow property.
            return this.allowedTeams.Contains(team);
        }
    }

}
