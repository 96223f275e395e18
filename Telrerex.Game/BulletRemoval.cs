/*
 * Plain container pairing a player byte and an index byte with a position vector.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Game
{
    class BulletRemoval
    {
        public byte player;
        public byte index;
        public Vector2 position;

        public BulletRemoval()
        {

        }
    }
}
