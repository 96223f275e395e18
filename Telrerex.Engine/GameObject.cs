/*
 * Serves as the base for drawable world objects. It holds the position, a square size with a
 * derived radius, sprite and draw settings, and active, render and sound flags. The rect and rectF
 * bounds are centered on position and come back empty while the object is inactive.
 */
using System;
using System.Collections.Generic;
using Telrerex.Engine.Variables;
using Krypton.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace Telrerex.Engine
{

    public abstract class GameObject
    {
        public Texture2D texture;

        public Vector2 position = Vector2.Zero;
        public Vector2 origin = Vector2.Zero;

        public Int32 size = 32;
        public Single scale = 1;
        public Single speed = 2;
        public Single rotation = 0; //in rads
        public Single depth = 0;

        public Rectangle sprite;
        public Color color = Color.White;

        /// <summary>
        /// Uses integer division: size 33 gives radius 16, and setting radius 10 makes size 20.
        /// </summary>
        public int radius { get { return size / 2; } set { size = value * 2; } }
        /// <summary>
        /// A size-by-size box centered on position, truncated to ints. For example, position (50.7,
        /// 20) with size 32 gives (34, 4, 32, 32).
        /// </summary>
        public Rectangle rect { get { if (this.active) return new Rectangle((int)this.position.X - radius, (int)this.position.Y - radius, size, size); return Rectangle.Empty; } }
        public BoundingRect rectF { get { if (this.active) return new BoundingRect(this.position.X - radius, this.position.Y - radius, size, size); return BoundingRect.Empty; } }
        public HashSet<WorldChunk> chunks;

        public bool active = true;
        public bool render = true;
        public bool sound = true;

        public void Draw(SpriteBatch batch, SpriteEffects effects = SpriteEffects.None)
        {
            // Drawing happens only when both active and render are true, using the stored sprite
            // rectangle, tint, rotation, origin, scale and depth.
            if (active && render)
                batch.Draw(texture, position, sprite, color, rotation, origin, scale, effects, depth);
        }
    }
}
