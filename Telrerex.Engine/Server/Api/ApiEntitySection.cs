/*
 * Lets server scripts inspect world sections and change their rules. ApiEntitySection reports a
 * section's name, position and rectangle size. It also reads or writes four per-team permission
 * flags and two speed modifiers on the live EntitySection. ApiEntitySectionStack finds sections by
 * name and counts or enumerates the world's list.
 */
using System.Collections.Generic;
using System.Linq;
using Telrerex.Engine.Server;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server.Api
{
    public class ApiEntitySection
    {
        EntitySection entity;

        public ApiEntitySection(EntitySection entity)
        {
            this.entity = entity;
        }

        public string id
        {
            get { return this.entity.Name; }
        }
        public Vector2 position
        {
            get { return this.entity.Position; }
        }
        public int width
        {
            // Width and height come from the section's rect, while position comes from the
            // separate Position field.
            get { return this.entity.rect.Width; }
        }
        public int height
        {
            get { return this.entity.rect.Height; }
        }
        public bool allow_team_a
        {
            get { return this.entity.AllowTeamA; }
            // Each team flag is stored on the entity on its own; setting one writes it directly,
            // without looking at the others.
            set { this.entity.AllowTeamA = value; }
        }
        public bool allow_team_b
        {
            get { return this.entity.AllowTeamB; }
            set { this.entity.AllowTeamB = value; }
        }
        public bool allow_team_c
        {
            get { return this.entity.AllowTeamC; }
            set { this.entity.AllowTeamC = value; }
        }
        public bool allow_team_d
        {
            get { return this.entity.AllowTeamD; }
            set { this.entity.AllowTeamD = value; }
        }
        public float player_speed_mod
        {
            get { return this.entity.PlayerSpeedModifier; }
            // The modifier setters pass any float through, including zero or negative values.
            set { this.entity.PlayerSpeedModifier = value; }
        }
        public float bullet_speed_mod
        {
            get { return this.entity.BulletSpeedModifier; }
            set { this.entity.BulletSpeedModifier = value; }
        }
    }

    public class ApiEntitySectionStack : System.Collections.IEnumerable
    {
        public List<EntitySection> stack;

        public ApiEntitySection this[string key]
        {
            get
            {
                // Wraps the first section whose Name matches, with a new wrapper on each read, or
                // returns null.
                try { return new ApiEntitySection(this.stack.First(c => c.Name == key)); }
                catch { return null; }
            }
        }

        public int count
        {
            get { return this.stack.Count; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.stack.GetEnumerator();
        }

        public ApiEntitySectionStack(List<EntitySection> sections)
        {
            this.stack = sections;
        }
    }
}
