using System;
using System.IO;
using System.Linq;

using Microsoft.Xna.Framework;

using Krypton.Common;

namespace Telrerex.Engine
{
    public static class Methods
    {
        /// <summary>
        /// The files of a folder with one of the given extensions, by name; none when the folder is missing.
        /// </summary>
        public static FileInfo[] GetFiles(string directory, string[] extensions)
        {
            DirectoryInfo info = new DirectoryInfo(directory);
            if (!info.Exists) return new FileInfo[0];

            // Matched against the lowercased extension including its dot, so the list needs
            // lowercase entries such as ".png".
            return info.GetFiles().Where(file => extensions.Contains(file.Extension.ToLower())).OrderBy(file => file.Name).ToArray();
        }

        /// <summary>
        /// The box spanned by two points.
        /// </summary>
        public static BoundingRect VectorizeRectangle(Vector2 a, Vector2 b)
        {
            Vector2 min = Vector2.Min(a, b);
            Vector2 max = Vector2.Max(a, b);
            // (10, 5) and (2, 8) give a box at (2, 5) with size 8 × 3.
            return new BoundingRect(min.X, min.Y, max.X - min.X, max.Y - min.Y);
        }

        /// <summary>
        /// Moves from towards to by factor per second; snaps when closer than threshold.
        /// </summary>
        public static Vector2 Interpolate(Vector2 from, Vector2 to, float delta, float factor, float threshold)
        {
            if (Vector2.Distance(from, to) < threshold) return to;

            // The step is clamped to [0, 1] so it never overshoots. Factor 10 with delta 0.05
            // moves halfway.
            return from + (to - from) * MathHelper.Clamp(delta * factor, 0, 1);
        }
    }
}
