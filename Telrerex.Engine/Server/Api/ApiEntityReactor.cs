/*
 * Read-only script view of the world's reactors. ApiEntityReactor reports a reactor's name,
 * letter, location, position, radius and two state flags, and ApiEntityReactorStack finds reactors
 * by name over the world's list.
 */
using System.Collections.Generic;
using System.Linq;
using Telrerex.Engine.Server;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server.Api
{
    public class ApiEntityReactor
    {
        EntityReactor entity;

        public ApiEntityReactor(EntityReactor entity)
        {
            this.entity = entity;
        }

        public string id
        {
            get { return this.entity.Name; }
        }
        public string letter
        {
            get { return this.entity.Letter; }
        }
        public string location
        {
            get { return this.entity.Location; }
        }
        public Vector2 position
        {
            get { return this.entity.Position; }
        }
        public float radius
        {
            get { return this.entity.Radius; }
        }
        public bool armed
        {
            // True in Armed and in Defusing; every other state gives false.
            get { return this.entity.state == EntityReactorState.Armed || this.entity.state == EntityReactorState.Defusing; }
        }
        public bool blown
        {
            // True only in Blown, where armed reports false.
            get { return this.entity.state == EntityReactorState.Blown; }
        }
    }

    public class ApiEntityReactorStack : System.Collections.IEnumerable
    {
        public List<EntityReactor> stack;

        public ApiEntityReactor this[string key]
        {
            get
            {
                // Wraps the first reactor with a matching Name, or returns null when none matches.
                try { return new ApiEntityReactor(this.stack.First(c => c.Name == key)); }
                catch { return null; }
            }
        }

        public int count
        {
            get { return this.stack.Count; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Yields EntityReactor objects, not wrappers.
            return this.stack.GetEnumerator();
        }

        public ApiEntityReactorStack(List<EntityReactor> reactors)
        {
            this.stack = reactors;
        }
    }
}
