/*
 * Gives server scripts a read-only view of the world's flags. ApiEntityFlag reports one flag's
 * position, home position, state and carrier byte, and ApiEntityFlagStack looks flags up by name
 * over the world's list.
 */
using System.Collections.Generic;
using System.Linq;
using Telrerex.Engine.Server;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server.Api
{
    public class ApiEntityFlag
    {
        EntityFlag entity;

        public ApiEntityFlag(EntityFlag entity)
        {
            this.entity = entity;
        }

        public string id
        {
            get { return this.entity.Name; }
        }
        public Vector2 position
        {
            get { return this.entity.position; }
        }
        public Vector2 position_base
        {
            get { return this.entity.positionBase; }
        }
        /// <summary>
        /// state_base and state_player each test a single EntityFlagState value, so both are false
        /// in any other state.
        /// </summary>
        public bool state_base
        {
            get { return this.entity.state == EntityFlagState.Base; }
        }
        public bool state_player
        {
            get { return this.entity.state == EntityFlagState.Player; }
        }
        public byte player
        {
            get { return this.entity.player; }
        }
    }

    public class ApiEntityFlagStack : System.Collections.IEnumerable
    {
        public List<EntityFlag> stack;

        /// <summary>
        /// Builds a wrapper for the first flag whose Name matches, or returns null from the catch
        /// when none does.
        /// </summary>
        public ApiEntityFlag this[string key]
        {
            get
            {
                try { return new ApiEntityFlag(this.stack.First(c => c.Name == key)); }
                catch { return null; }
            }
        }

        public int count
        {
            get { return this.stack.Count; }
        }

        /// <summary>
        /// Yields EntityFlag objects, not ApiEntityFlag wrappers.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.stack.GetEnumerator();
        }

        public ApiEntityFlagStack(List<EntityFlag> flags)
        {
            this.stack = flags;
        }
    }
}
