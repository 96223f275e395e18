/*
 * Lets server scripts read and change the world's lights. ApiEntityLight passes each property
 * straight through to its EntityLight. Position, color, intensity and range are read-only, while
 * enabled, angle, fov and the rotate and blink settings write through to the live entity, so a
 * script change lands on the shared object at once. ApiEntityLightStack finds lights by name and
 * counts or enumerates the world's list.
 */
using System.Collections.Generic;
using System.Linq;
using Telrerex.Engine.Server;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server.Api
{
    public class ApiEntityLight
    {
        /// <summary>
        /// The wrapped light; every setter mutates this same object, so two wrappers for one light
        /// see each other's changes.
        /// </summary>
        EntityLight entity;
        public ApiEntityLight(EntityLight entity)
        {
            this.entity = entity;
        }
        public string id
        {
            get { return this.entity.Name; }
        }
        public bool enabled
        {
            get { return this.entity.Enabled; }
            // Writes straight to the entity with no range check, as does every setter below.
            set { this.entity.Enabled = value; }
        }
        public Vector2 position
        {
            get { return this.entity.Position; }
        }
        public Color color
        {
            get { return this.entity.Color; }
        }
        public float intensity
        {
            get { return this.entity.Intensity; }
        }
        public float range
        {
            get { return this.entity.Range; }
        }
        public float angle
        {
            get { return this.entity.Angle; }
            set { this.entity.Angle = value; }
        }
        public float fov
        {
            get { return this.entity.FOV; }
            set { this.entity.FOV = value; }
        }
        public bool rotate
        {
            get { return this.entity.Rotate; }
            set { this.entity.Rotate = value; }
        }
        public bool rotate_inverted
        {
            get { return this.entity.RotateInverted; }
            set { this.entity.RotateInverted = value; }
        }
        public float rotate_speed
        {
            get { return this.entity.RotateSpeed; }
            set { this.entity.RotateSpeed = value; }
        }
        public bool blink
        {
            get { return this.entity.Blink; }
            set { this.entity.Blink = value; }
        }
        public float blink_speed
        {
            get { return this.entity.BlinkSpeed; }
            set { this.entity.BlinkSpeed = value; }
        }
    }
    public class ApiEntityLightStack : System.Collections.IEnumerable
    {
        public List<EntityLight> stack;
        /// <summary>
        /// Each read builds a fresh wrapper around the first light whose Name matches. A missing
        /// name yields null from the catch rather than an exception.
        /// </summary>
        public ApiEntityLight this[string key]
        {
            get
            {
                try { return new ApiEntityLight(this.stack.First(c => c.Name == key)); }
                catch { return null; }
            }
        }
        public int count
        {
            get { return this.stack.Count; }
        }
        /// <summary>
        /// Yields EntityLight objects rather than wrappers.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.stack.GetEnumerator();
        }
        public ApiEntityLightStack(List<EntityLight> lights)
        {
            this.stack = lights;
        }
    }
}
