/*
 * Resolves bodies against axis-aligned wall rectangles by measuring how far they overlap along
 * each axis. Check moves a position in place, wall by wall. GetCorrections only collects the
 * overlaps, and a caller picks one with GetSmallestCorrectionX or GetSmallestCorrectionY. Both
 * paths share GetCorrection for the per-axis numbers.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using Krypton.Common;

namespace Telrerex.Engine
{
    public static class Collision
    {
        /// <summary>
        /// Pushes a body of the given radius (plus extra) out of every wall it reaches into, along the shorter way out.
        /// Returns true if it was inside a wall.
        /// </summary>
        public static bool Check(HashSet<Rectangle> walls, ref Vector2 position, float radius, float extra = 0f)
        {
            bool collided = false;
            float size = radius + extra;

            foreach (Rectangle wall in walls)
            {
                // Rebuilt for every wall from the current position, so each later wall is tested
                // against the position the earlier walls have already pushed.
                BoundingRect body = new BoundingRect(position, size);
                if (!body.Intersects(wall)) continue;

                CorrectionVector correction = GetCorrection(body, wall);
                Vector2 center = new Vector2(wall.Center.X, wall.Center.Y);

                // Pushes along the axis with the smaller overlap, away from the wall's centre;
                // ties go to Y. Overlaps of X 3 and Y 10 move the body 3 along X.
                if (correction.X < correction.Y)
                    position.X += position.X < center.X ? -correction.X : correction.X;
                else
                    position.Y += position.Y < center.Y ? -correction.Y : correction.Y;

                collided = true;
            }

            return collided;
        }

        /// <summary>
        /// One correction for each wall the box, inflated by padding, reaches into.
        /// </summary>
        public static List<CorrectionVector> GetCorrections(BoundingRect rect, HashSet<Rectangle> walls, int padding)
        {
            List<CorrectionVector> corrections = new List<CorrectionVector>();
            BoundingRect body = rect.Inflate(padding, padding);

            foreach (Rectangle wall in walls)
                if (body.Intersects(wall))
                    corrections.Add(GetCorrection(body, wall));

            return corrections;
        }

        public static CorrectionVector GetSmallestCorrectionX(List<CorrectionVector> corrections)
        {
            // Expects at least one correction; indexing an empty list throws.
            CorrectionVector smallest = corrections[0];
            foreach (CorrectionVector correction in corrections)
                if (correction.X < smallest.X) smallest = correction;
            return smallest;
        }

        public static CorrectionVector GetSmallestCorrectionY(List<CorrectionVector> corrections)
        {
            CorrectionVector smallest = corrections[0];
            foreach (CorrectionVector correction in corrections)
                if (correction.Y < smallest.Y) smallest = correction;
            return smallest;
        }

        private static CorrectionVector GetCorrection(BoundingRect body, Rectangle wall)
        {
            // Each axis takes the shorter of the two ways out. A body spanning 2..12 against a
            // wall spanning 10..40 gives min(12 - 10, 40 - 2) = 2.
            return new CorrectionVector()
            {
                X = Math.Min(body.Right - wall.Left, wall.Right - body.Left),
                Y = Math.Min(body.Bottom - wall.Top, wall.Bottom - body.Top)
            };
        }
    }
}
