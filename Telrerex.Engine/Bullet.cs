/*
 * A projectile game object with two ways to build it. The first constructor starts from a
 * shooter's pose: it rotates an offset into world space, marks the bullet local and records the
 * spawn point in exit. The second takes an owning player byte and index and uses the given
 * position as is, so local keeps its default of false and exit stays the zero vector. Both
 * constructors turn the rotation into a unit direction, scale it by speed to get velocity, and
 * make the sprite rectangle a square of side size.
 */
using System;
using System.Linq;
using System.Security;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Krypton;
using Krypton.Common;
using Krypton.Lights;

namespace Telrerex.Engine
{
    public class Bullet : GameObject
    {
        #region Variables
        public byte player;
        public byte index;
        public Vector2 exit;
        public Vector2 velocity;
        public Light2D light;
        #endregion

        #region Flags
        public bool local; // is it in our player or is it from someone else? We still need to know since we're all updating the same pool of bullets
        public bool check; // if it's just been created
        public bool remove;
        #endregion

        #region Weapon Upgrades
        public byte weapon;
        #endregion

        public Bullet(Vector2 position, float rotation, Vector2 offset, float speed, int size)
        {
            this.size = size;
            this.origin = new Vector2(radius, radius);
            this.sprite = new Rectangle(0, 0, this.size, this.size);
            this.local = true;

            // The offset is turned by the same angle as the bullet before it is added to the
            // position. For example, offset (10,0) at rotation π/2 becomes (0,10).
            this.position = position + Vector2.Transform(offset, Matrix.CreateRotationZ(rotation));
            this.rotation = rotation;
            // Velocity is (cos, sin) of the rotation in radians times speed, so rotation 0 with
            // speed 5 gives (5,0).
            this.velocity = new Vector2((float)Math.Cos(rotation), (float)Math.Sin(rotation)) * speed;
            // Records the actual spawn point after the offset is applied, not the shooter's
            // position.
            this.exit = this.position;
        }

        /// <summary>
        /// No offset is applied here, and exit is never set.
        /// </summary>
        public Bullet(byte player, byte index, Vector2 position, float rotation, float speed, int size)
        {
            this.size = size;
            this.origin = new Vector2(radius, radius);
            this.sprite = new Rectangle(0, 0, this.size, this.size);

            this.position = position;
            this.rotation = rotation;
            this.velocity = new Vector2((float)Math.Cos(rotation), (float)Math.Sin(rotation)) * speed;

            this.player = player;
            this.index = index;
        }
    }
}
