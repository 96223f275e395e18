/*
 * Empty class whose only member is a constructor that does nothing.
 */
using Microsoft.Xna.Framework;

namespace Telrerex.Game
{
    class Replay
    {
        public Replay()
        {

        }
    }
}
