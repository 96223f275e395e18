/*
 * Exposes the world's capture points to server scripts as a read-only view. ApiEntityCapture wraps
 * one EntityCapture and folds its state into two flags. ApiEntityCaptureStack holds the world's
 * list of capture points, finds one by name, and counts or enumerates them. Nothing here writes
 * back to the entity.
 */
using System.Collections.Generic;
using System.Linq;
using Telrerex.Engine.Server;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server.Api
{
    public class ApiEntityCapture
    {
        EntityCapture entity;

        public ApiEntityCapture(EntityCapture entity)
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
        public Team current_team
        {
            get { return this.entity.currentTeam; }
        }
        public Team acting_team
        {
            get { return this.entity.actingTeam; }
        }
        /// <summary>
        /// True in the Captured, NeutralizingSelf and Capturing states, and false in any other
        /// state. Capturing also makes contested true, so both flags can be set at once.
        /// </summary>
        public bool captured
        {
            get
            {
                return this.entity.state == EntityCaptureState.Captured ||
                       this.entity.state == EntityCaptureState.NeutralizingSelf ||
                       this.entity.state == EntityCaptureState.Capturing;
            }
        }
        /// <summary>
        /// True only while the state is Capturing or Neutralizing.
        /// </summary>
        public bool contested
        {
            get
            {
                return this.entity.state == EntityCaptureState.Capturing ||
                       this.entity.state == EntityCaptureState.Neutralizing;
            }
        }
    }

    public class ApiEntityCaptureStack : System.Collections.IEnumerable
    {
        public List<EntityCapture> stack;

        /// <summary>
        /// Returns a new wrapper for the first capture whose Name equals key. First throws when
        /// nothing matches, and the catch turns that, or any other failure, into null, so scripts
        /// must check for null.
        /// </summary>
        public ApiEntityCapture this[string key]
        {
            get
            {
                try { return new ApiEntityCapture(this.stack.First(c => c.Name == key)); }
                catch { return null; }
            }
        }

        public int count
        {
            get { return this.stack.Count; }
        }

        /// <summary>
        /// Enumeration yields the raw EntityCapture objects from the list, not ApiEntityCapture
        /// wrappers.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.stack.GetEnumerator();
        }

        public ApiEntityCaptureStack(List<EntityCapture> captures)
        {
            this.stack = captures;
        }
    }
}
