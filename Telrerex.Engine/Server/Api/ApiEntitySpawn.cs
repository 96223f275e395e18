/*
 * Lets server scripts inspect spawn points and reassign their team. ApiEntitySpawn reads a spawn's
 * name, position and team, and offers one method per target Team value to set it.
 * ApiEntitySpawnStack finds spawns by name and enumerates the world's list.
 */
using System.Collections.Generic;
using System.Linq;
using Telrerex.Engine.Server;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server.Api
{
    public class ApiEntitySpawn
    {
        EntitySpawn entity;

        public ApiEntitySpawn(EntitySpawn entity)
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
        public Team team
        {
            get { return this.entity.Team; }
        }

        public void change_to_none()
        {
            // "None" is expressed here by assigning Team.Spectator.
            this.entity.Team = Team.Spectator;
        }

        public void change_to_everyone()
        {
            // Assigns Team.Everyone, which is a value of its own, separate from the four single
            // teams.
            this.entity.Team = Team.Everyone;
        }

        public void change_to_team_a()
        {
            this.entity.Team = Team.TeamA;
        }

        public void change_to_team_b()
        {
            this.entity.Team = Team.TeamB;
        }

        public void change_to_team_c()
        {
            this.entity.Team = Team.TeamC;
        }

        public void change_to_team_d()
        {
            this.entity.Team = Team.TeamD;
        }
    }

    public class ApiEntitySpawnStack : System.Collections.IEnumerable
    {
        public List<EntitySpawn> stack;

        public ApiEntitySpawn this[string key]
        {
            get
            {
                // Wraps the first spawn with a matching Name, or returns null if none matches.
                try { return new ApiEntitySpawn(this.stack.First(c => c.Name == key)); }
                catch { return null; }
            }
        }

        public int count
        {
            get { return this.stack.Count; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Yields EntitySpawn objects rather than wrappers.
            return this.stack.GetEnumerator();
        }

        public ApiEntitySpawnStack(List<EntitySpawn> spawns)
        {
            this.stack = spawns;
        }
    }
}
