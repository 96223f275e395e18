// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
using System.Net;
using LiteNetLib;

namespace Lidgren.Network
{
    /// <summary>
    /// A connection to a remote peer, kept in the LiteNetLib peer's Tag.
    /// </summary>
    public class NetConnection
    {
        private readonly LiteNetLib.NetPeer peer;
        internal string reason;

        internal NetConnection(NetPeer owner, LiteNetLib.NetPeer peer, IPEndPoint endPoint, long id)
        {
            Peer = owner;
            this.peer = peer;
            RemoteEndPoint = endPoint;
            RemoteUniqueIdentifier = id;
            Status = NetConnectionStatus.InitiatedConnect;
        }

        public NetPeer Peer { get; }

        /// <summary>The id the client peer sent when it connected.</summary>
        public long RemoteUniqueIdentifier { get; }

        public IPEndPoint RemoteEndPoint { get; }

        public NetConnectionStatus Status { get; internal set; }

        /// <summary>The round trip time in seconds.</summary>
        public float AverageRoundtripTime { get { return peer.RoundTripTime / 1000f; } }

        public void Disconnect(string byeMessage)
        {
            if (Status == NetConnectionStatus.Disconnected)
                return;
            reason = byeMessage;
            Status = NetConnectionStatus.Disconnecting;
            peer.Disconnect(NetPeer.Pack(byeMessage));
        }

        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            Peer.SendMessage(msg, this, method, sequenceChannel);
        }

        internal void Send(byte[] bytes, NetDeliveryMethod method, int sequenceChannel)
        {
            DeliveryMethod delivery = DeliveryMethod.Unreliable;
            switch (method)
            {
                case NetDeliveryMethod.UnreliableSequenced: delivery = DeliveryMethod.Sequenced; break;
                case NetDeliveryMethod.ReliableUnordered: delivery = DeliveryMethod.ReliableUnordered; break;
                case NetDeliveryMethod.ReliableSequenced: delivery = DeliveryMethod.ReliableSequenced; break;
                case NetDeliveryMethod.ReliableOrdered: delivery = DeliveryMethod.ReliableOrdered; break;
            }
            peer.Send(bytes, (byte)sequenceChannel, delivery);
        }
    }
}
