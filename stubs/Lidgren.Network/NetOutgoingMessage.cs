// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
namespace Lidgren.Network
{
    /// <summary>
    /// A message being written, made by NetPeer.CreateMessage.
    /// </summary>
    public class NetOutgoingMessage : NetBuffer
    {
        internal NetOutgoingMessage()
            : base(new byte[16], 0)
        {
        }
    }
}
