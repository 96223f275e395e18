// Stand-in for the Krypton 2D lighting renderer: a shadow caster, which casts no shadow here.
using Microsoft.Xna.Framework;

namespace Krypton
{
    public class ShadowHull
    {
        public Vector2 Position;

        public static ShadowHull CreateRectangle(Vector2 size)
        {
            return new ShadowHull();
        }
    }
}
