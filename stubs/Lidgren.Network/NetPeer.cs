// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LiteNetLib;

namespace Lidgren.Network
{
    /// <summary>
    /// A peer over a LiteNetLib manager whose events, raised on LiteNetLib's own threads, are queued as incoming messages.
    /// Unconnected messages (unconnected data, discovery) start with their type byte and the application id.
    /// </summary>
    public class NetPeer
    {
        private readonly ConcurrentQueue<NetIncomingMessage> received = new ConcurrentQueue<NetIncomingMessage>();
        private readonly Dictionary<IPEndPoint, long> acceptedIds = new Dictionary<IPEndPoint, long>();
        private SendOrPostCallback receivedCallback;
        private SynchronizationContext receivedContext;
        internal readonly EventBasedNetListener listener = new EventBasedNetListener();
        internal readonly NetManager manager;
        /// <summary>
        /// Random for each peer; Lidgren derives its unique identifier from a hash of the machine's
        /// hardware address and its bound endpoint.
        /// </summary>
        internal readonly long uniqueIdentifier = Random.Shared.NextInt64();

        public NetPeer(NetPeerConfiguration config)
        {
            Configuration = config;
            manager = new NetManager(listener) { UnsyncedEvents = true, UnconnectedMessagesEnabled = true, IPv6Enabled = false, ChannelsCount = 32 };
            listener.PeerConnectedEvent += peer => ReleaseStatus(Connection(peer), NetConnectionStatus.Connected, "");
            listener.PeerDisconnectedEvent += (peer, info) => ReleaseStatus(Connection(peer), NetConnectionStatus.Disconnected, Connection(peer).reason ?? Reason(info));
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
                Release(new NetIncomingMessage(NetIncomingMessageType.Data, reader.GetRemainingBytes(), Connection(peer), Connection(peer).RemoteEndPoint));
            listener.NetworkReceiveUnconnectedEvent += ReceiveUnconnected;
        }

        internal NetPeerConfiguration Configuration { get; }

        internal List<NetConnection> Connections
        {
            get
            {
                List<LiteNetLib.NetPeer> peers = new List<LiteNetLib.NetPeer>();
                manager.GetConnectedPeers(peers);
                return peers.ConvertAll(Connection);
            }
        }

        public void Start()
        {
            // Any failure to start is reported as address-in-use, whatever the cause; Lidgren lets
            // the socket's own error from binding pass on.
            if (!manager.Start(Configuration.Port))
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
        }

        /// <summary>Closes every connection with the reason and frees the port.</summary>
        public void Shutdown(string bye)
        {
            // Disconnects and stops at once on the calling thread; Lidgren's Shutdown only
            // requests the shutdown, and its network thread carries it out later.
            foreach (NetConnection connection in Connections)
                connection.Disconnect(bye);
            manager.Stop();
        }

        public NetIncomingMessage ReadMessage()
        {
            NetIncomingMessage msg;
            return received.TryDequeue(out msg) ? msg : null;
        }

        /// <summary>
        /// Does nothing here; Lidgren returns the message to its pool for reuse.
        /// </summary>
        public void Recycle(NetIncomingMessage msg)
        {
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        /// <summary>Calls back for each queued message: through the context (the current one if none is given) or, without one, on the receiving thread.</summary>
        public void RegisterReceivedCallback(SendOrPostCallback callback, SynchronizationContext syncContext = null)
        {
            receivedContext = syncContext ?? SynchronizationContext.Current;
            receivedCallback = callback;
        }

        public void SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method, int sequenceChannel)
        {
            recipient.Send(msg.ToArray(), method, sequenceChannel);
        }

        public void SendMessage(NetOutgoingMessage msg, IList<NetConnection> recipients, NetDeliveryMethod method, int sequenceChannel)
        {
            byte[] bytes = msg.ToArray();
            foreach (NetConnection recipient in recipients)
                recipient.Send(bytes, method, sequenceChannel);
        }

        public void SendUnconnectedMessage(NetOutgoingMessage msg, IPEndPoint recipient)
        {
            SendUnconnected(NetIncomingMessageType.UnconnectedData, msg, recipient);
        }

        public void SendDiscoveryResponse(NetOutgoingMessage msg, IPEndPoint recipient)
        {
            SendUnconnected(NetIncomingMessageType.DiscoveryResponse, msg, recipient);
        }

        /// <summary>Sends a discovery request to the configured broadcast address.</summary>
        public void DiscoverLocalPeers(int serverPort)
        {
            DiscoverKnownPeer(new IPEndPoint(Configuration.BroadcastAddress, serverPort));
        }

        public void DiscoverKnownPeer(IPEndPoint endPoint)
        {
            SendUnconnected(NetIncomingMessageType.DiscoveryRequest, null, endPoint);
        }

        internal static byte[] Pack(string text)
        {
            NetOutgoingMessage msg = new NetOutgoingMessage();
            msg.Write(text);
            return msg.ToArray();
        }

        internal void Accepted(IPEndPoint endPoint, long id)
        {
            lock (acceptedIds)
                acceptedIds[new IPEndPoint(endPoint.Address, endPoint.Port)] = id;
        }

        internal NetConnection Connection(LiteNetLib.NetPeer peer)
        {
            lock (acceptedIds)
            {
                if (peer.Tag == null)
                {
                    IPEndPoint endPoint = new IPEndPoint(peer.Address, peer.Port);
                    long id;
                    acceptedIds.Remove(endPoint, out id);
                    peer.Tag = new NetConnection(this, peer, endPoint, id);
                }
                return (NetConnection)peer.Tag;
            }
        }

        internal void ReleaseStatus(NetConnection connection, NetConnectionStatus status, string reason)
        {
            connection.Status = status;
            NetOutgoingMessage msg = CreateMessage();
            msg.Write((byte)status);
            msg.Write(reason);
            Release(new NetIncomingMessage(NetIncomingMessageType.StatusChanged, msg.ToArray(), connection, connection.RemoteEndPoint));
        }

        private void Release(NetIncomingMessage msg)
        {
            if (!Configuration.IsMessageTypeEnabled(msg.MessageType))
                return;
            received.Enqueue(msg);
            if (receivedCallback == null)
                return;
            if (receivedContext != null)
                receivedContext.Post(receivedCallback, this);
            else
                receivedCallback(this);
        }

        private static string Reason(DisconnectInfo info)
        {
            if (info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0)
                return new NetIncomingMessage(NetIncomingMessageType.StatusChanged, info.AdditionalData.GetRemainingBytes(), null, null).ReadString();
            return info.Reason.ToString();
        }

        private void SendUnconnected(NetIncomingMessageType type, NetOutgoingMessage msg, IPEndPoint recipient)
        {
            NetOutgoingMessage packet = CreateMessage();
            packet.Write((byte)type);
            packet.Write(Configuration.AppIdentifier);
            if (msg != null)
                packet.Write(msg.ToArray());
            manager.SendUnconnectedMessage(packet.ToArray(), recipient);
        }

        private void ReceiveUnconnected(IPEndPoint sender, NetPacketReader reader, UnconnectedMessageType kind)
        {
            NetIncomingMessage packet = new NetIncomingMessage(NetIncomingMessageType.UnconnectedData, reader.GetRemainingBytes(), null, sender);
            try
            {
                NetIncomingMessageType type = (NetIncomingMessageType)packet.ReadByte();
                if (packet.ReadString() == Configuration.AppIdentifier)
                    Release(new NetIncomingMessage(type, packet.ReadBytes(packet.LengthBytes - (int)(packet.Position >> 3)), null, sender));
            }
            catch (IndexOutOfRangeException)
            {
            }
        }
    }
}
