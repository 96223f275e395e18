// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
using System.Net;

namespace Lidgren.Network
{
    /// <summary>
    /// A received message, or a status change or discovery turned into one.
    /// </summary>
    public class NetIncomingMessage : NetBuffer
    {
        internal NetIncomingMessage(NetIncomingMessageType type, byte[] bytes, NetConnection sender, IPEndPoint senderEndPoint)
            : base(bytes, bytes.Length * 8)
        {
            MessageType = type;
            SenderConnection = sender;
            SenderEndPoint = senderEndPoint;
        }

        public NetIncomingMessageType MessageType { get; }

        public NetConnection SenderConnection { get; }

        public IPEndPoint SenderEndPoint { get; }

        public override string ToString()
        {
            return "[NetIncomingMessage " + MessageType + " " + LengthBytes + " bytes]";
        }
    }
}
