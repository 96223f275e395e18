// Stand-in for the Krypton 2D lighting library (not served by any package registry).
// BoundingRect is the geometry that the game rules use, so it is real maths; the rest of
// this folder draws no lighting.
using System;
using Microsoft.Xna.Framework;

namespace Krypton.Common
{
    public struct BoundingRect
    {
        public Vector2 Min;
        public Vector2 Max;

        public static BoundingRect Empty { get { return new BoundingRect(); } }

        public BoundingRect(float x, float y, float width, float height)
        {
            this.Min = new Vector2(x, y);
            this.Max = new Vector2(x + width, y + height);
        }

        public BoundingRect(Vector2 center, float radius)
        {
            this.Min = center - new Vector2(radius);
            this.Max = center + new Vector2(radius);
        }

        public static BoundingRect FromRectangle(Rectangle rectangle)
        {
            return new BoundingRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        public float X { get { return this.Min.X; } set { this.Position = new Vector2(value, this.Min.Y); } }
        public float Y { get { return this.Min.Y; } set { this.Position = new Vector2(this.Min.X, value); } }
        public float Left { get { return this.Min.X; } }
        public float Top { get { return this.Min.Y; } }
        public float Right { get { return this.Max.X; } }
        public float Bottom { get { return this.Max.Y; } }
        public float Width { get { return this.Max.X - this.Min.X; } }
        public float Height { get { return this.Max.Y - this.Min.Y; } }

        public Vector2 Position
        {
            get { return this.Min; }
            set { Vector2 size = this.Max - this.Min; this.Min = value; this.Max = value + size; }
        }

        public Vector2 Center
        {
            get { return (this.Min + this.Max) / 2f; }
            set { this.Position += value - this.Center; }
        }

        public BoundingRect Inflate(float x, float y)
        {
            return new BoundingRect(this.Min.X - x, this.Min.Y - y, this.Width + x * 2, this.Height + y * 2);
        }

        public bool Intersects(BoundingRect rect)
        {
            return this.Min.X < rect.Max.X && rect.Min.X < this.Max.X && this.Min.Y < rect.Max.Y && rect.Min.Y < this.Max.Y;
        }

        public bool Intersects(Rectangle rect)
        {
            return this.Intersects(FromRectangle(rect));
        }

        public Rectangle ToRectangle()
        {
            return new Rectangle((int)Math.Floor(this.Min.X), (int)Math.Floor(this.Min.Y), (int)Math.Ceiling(this.Width), (int)Math.Ceiling(this.Height));
        }
    }
}
