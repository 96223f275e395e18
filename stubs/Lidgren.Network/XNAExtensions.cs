// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
using Microsoft.Xna.Framework;

namespace Lidgren.Network.Xna
{
    /// <summary>
    /// Reads and writes XNA types.
    /// </summary>
    public static class XNAExtensions
    {
        public static void Write(this NetBuffer message, Vector2 vector)
        {
            message.Write(vector.X);
            message.Write(vector.Y);
        }

        public static Vector2 ReadVector2(this NetBuffer message)
        {
            return new Vector2(message.ReadFloat(), message.ReadFloat());
        }
    }
}
