/*
 * Holds its area as an integer pixel Rectangle, so every float setter truncates. Every Draw
 * overload ends in the four-argument one, which skips invisible boxes and multiplies the colour by
 * Opacity. A null Sprite draws the whole texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Engine.Interface
{
    /// <summary>
    /// A rectangle filled with a texture (or a part of it, the sprite) in a colour.
    /// </summary>
    public class Box
    {
        private Texture2D texture;
        public Rectangle Rectangle;
        public Rectangle? Sprite;
        public Color Color;
        public float Opacity = 1f;
        public bool Visible = true;

        public Box(Texture2D texture, float x, float y, float width, float height, Color color)
        {
            this.texture = texture;
            // The casts truncate, so 10.9 becomes 10.
            this.Rectangle = new Rectangle((int)x, (int)y, (int)width, (int)height);
            this.Color = color;
        }

        public Box(Texture2D texture, Vector2 position, float width, float height, Color color)
            : this(texture, position.X, position.Y, width, height, color)
        {
        }

        public Vector2 Position
        {
            get { return new Vector2(this.Rectangle.X, this.Rectangle.Y); }
            set { this.Rectangle.X = (int)value.X; this.Rectangle.Y = (int)value.Y; }
        }

        public float Left { get { return this.Rectangle.X; } set { this.Rectangle.X = (int)value; } }
        public float Top { get { return this.Rectangle.Y; } set { this.Rectangle.Y = (int)value; } }
        /// <summary>
        /// Right and Bottom move the box and keep its size, while Width and Height resize it from
        /// the top-left corner.
        /// </summary>
        public float Right { get { return this.Rectangle.Right; } set { this.Rectangle.X = (int)value - this.Rectangle.Width; } }
        public float Bottom { get { return this.Rectangle.Bottom; } set { this.Rectangle.Y = (int)value - this.Rectangle.Height; } }
        public float Width { get { return this.Rectangle.Width; } set { this.Rectangle.Width = (int)value; } }
        public float Height { get { return this.Rectangle.Height; } set { this.Rectangle.Height = (int)value; } }

        /// <summary>
        /// Places the box in the middle of the area (0, 0, width, height).
        /// </summary>
        public void Center(float width, float height)
        {
            // Centres within an area at (0, 0). A box larger than the area gets a negative
            // position.
            this.Position = new Vector2((width - this.Width) / 2, (height - this.Height) / 2);
        }

        public void Draw(SpriteBatch batch)
        {
            this.Draw(batch, this.texture, this.Color);
        }

        public void Draw(SpriteBatch batch, float opacity)
        {
            // Multiplies with Opacity: opacity 0.5 on a box with Opacity 0.5 draws at a quarter
            // strength.
            this.Draw(batch, this.texture, this.Color * opacity);
        }

        public void Draw(SpriteBatch batch, Texture2D texture)
        {
            // Draws a different texture in this box's rectangle and colour; the Sprite rectangle
            // then applies to that texture.
            this.Draw(batch, texture, this.Color);
        }

        public void Draw(SpriteBatch batch, Texture2D texture, Color color)
        {
            if (this.Visible)
                batch.Draw(texture, this.Rectangle, this.Sprite, color * this.Opacity);
        }
    }
}
