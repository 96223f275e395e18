/*
 * Draws outlines with a SpriteBatch by stretching textureBlank, which must be set before any call.
 * The sizes come out in pixels when that texture is 1x1. Circles are built from line segments, and
 * rectangles from four bars.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Engine.Components
{
    /// <summary>
    /// Lines, circles and rectangle outlines drawn with a SpriteBatch by stretching a blank texture.
    /// </summary>
    public static class Polygons
    {
        public static Texture2D textureBlank;

        public static void DrawLineSegment(SpriteBatch batch, Vector2 point1, Vector2 point2, Color color, float thickness)
        {
            Vector2 line = point2 - point1;
            float angle = (float)Math.Atan2(line.Y, line.X);
            // The origin (0, 0.5) centres the thickness on the line. The scale stretches the
            // texture to the line's length and thickness, and the rotation comes from atan2.
            batch.Draw(textureBlank, point1, null, color, angle, new Vector2(0f, 0.5f), new Vector2(line.Length(), thickness), SpriteEffects.None, 0);
        }

        public static void DrawCircle(SpriteBatch batch, Vector2 center, float radius, Color color, float thickness, int sides)
        {
            // The circle is drawn as sides chords; 4 sides gives a diamond, and the last point
            // wraps back to the first.
            float step = MathHelper.TwoPi / sides;
            for (int i = 0; i < sides; i++)
            {
                Vector2 point1 = center + new Vector2((float)Math.Cos(step * i), (float)Math.Sin(step * i)) * radius;
                Vector2 point2 = center + new Vector2((float)Math.Cos(step * (i + 1)), (float)Math.Sin(step * (i + 1))) * radius;
                DrawLineSegment(batch, point1, point2, color, thickness);
            }
        }

        public static void DrawRectangle(SpriteBatch batch, Rectangle rectangle, Color color, float thickness)
        {
            // The bars lie inside the rectangle and overlap at the corners. The thickness is cut
            // to an int, so 2.7 draws 2 pixels.
            batch.Draw(textureBlank, new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, (int)thickness), color);
            batch.Draw(textureBlank, new Rectangle(rectangle.X, rectangle.Bottom - (int)thickness, rectangle.Width, (int)thickness), color);
            batch.Draw(textureBlank, new Rectangle(rectangle.X, rectangle.Y, (int)thickness, rectangle.Height), color);
            batch.Draw(textureBlank, new Rectangle(rectangle.Right - (int)thickness, rectangle.Y, (int)thickness, rectangle.Height), color);
        }
    }
}
