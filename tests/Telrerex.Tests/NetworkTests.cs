/*
 * Exercises the Lidgren networking library directly on loopback, without game code: round trips of
 * message fields, refusal and disconnect reasons, and discovery. Next polls a peer for up to five
 * seconds, discards messages of other types, and throws on timeout. NextStatus reads a status
 * message's status byte and reason string. Each test uses its own fixed port and shuts every peer
 * down in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Threading;

using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using Xunit;

namespace Telrerex.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Lidgren peers connect only when both configurations use the same application identifier.
        /// </summary>
        private const string AppId = "Telrerex_v1";

        private static NetIncomingMessage Next(NetPeer peer, NetIncomingMessageType type)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < 5)
            {
                // Messages of other types are read and thrown away, so a later call cannot see
                // them.
                NetIncomingMessage msg = peer.ReadMessage();
                if (msg == null)
                    Thread.Sleep(5);
                else if (msg.MessageType == type)
                    return msg;
            }
            throw new TimeoutException("No " + type + " message");
        }

        private static string NextStatus(NetPeer peer, NetConnectionStatus status)
        {
            NetIncomingMessage msg = Next(peer, NetIncomingMessageType.StatusChanged);
            // A status message holds the new status as a byte followed by a reason string; any
            // other status fails the test.
            Assert.Equal(status, (NetConnectionStatus)msg.ReadByte());
            return msg.ReadString();
        }

        private static NetServer StartServer(int port)
        {
            NetPeerConfiguration config = new NetPeerConfiguration(AppId);
            // Enabled so the server receives DiscoveryRequest messages.
            config.EnableMessageType(NetIncomingMessageType.DiscoveryRequest);
            config.Port = port;
            NetServer server = new NetServer(config);
            server.Start();
            return server;
        }

        private static NetClient Connect(string appId, int port)
        {
            // The client takes any free local port; only the server listens on a fixed one.
            NetClient client = new NetClient(new NetPeerConfiguration(appId));
            client.Start();
            client.Connect("127.0.0.1", port);
            return client;
        }

        [Fact]
        public void MessagesOfEveryTypeArriveBitExactAndInOrder()
        {
            NetServer server = StartServer(27190);
            NetClient client = Connect(AppId, 27190);
            try
            {
                // The server's own Connected status carries the NetConnection used below to send
                // to this client.
                NetIncomingMessage status = Next(server, NetIncomingMessageType.StatusChanged);
                Assert.Equal(NetConnectionStatus.Connected, (NetConnectionStatus)status.ReadByte());
                NetConnection connection = status.SenderConnection;
                NextStatus(client, NetConnectionStatus.Connected);

                // Fields are read back below in the same order. Lidgren packs bits, so a bool
                // takes one bit, and WritePadBits moves to the next byte boundary before the raw
                // bytes.
                NetOutgoingMessage outgoing = server.CreateMessage();
                outgoing.Write(true);
                outgoing.Write((byte)200);
                outgoing.Write((short)-1234);
                outgoing.Write(-70000);
                outgoing.Write(4000000000u);
                outgoing.Write(connection.RemoteUniqueIdentifier);
                outgoing.Write(1.5f);
                outgoing.Write("héllo");
                outgoing.WritePadBits();
                outgoing.Write(new byte[] { 1, 2, 3 });
                outgoing.Write(new Vector2(3f, -4f));
                outgoing.Write(false);
                // Both messages go ReliableOrdered on channel 0, so the first must arrive before
                // "second". SendToAll is passed null, so no connection is excluded.
                connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);
                outgoing = server.CreateMessage();
                outgoing.Write("second");
                server.SendToAll(outgoing, null, NetDeliveryMethod.ReliableOrdered, 0);

                NetIncomingMessage incoming = Next(client, NetIncomingMessageType.Data);
                Assert.True(incoming.ReadBoolean());
                Assert.Equal(200, incoming.ReadByte());
                Assert.Equal(-1234, incoming.ReadInt16());
                Assert.Equal(-70000, incoming.ReadInt32());
                Assert.Equal(4000000000u, incoming.ReadUInt32());
                Assert.Equal(connection.RemoteUniqueIdentifier, incoming.ReadInt64());
                Assert.Equal(1.5f, incoming.ReadFloat());
                Assert.Equal("héllo", incoming.ReadString());
                // Matches the WritePadBits on the sending side, so the raw bytes are read from a
                // byte boundary.
                incoming.SkipPadBits();
                Assert.Equal(new byte[] { 1, 2, 3 }, incoming.ReadBytes(3));
                Assert.Equal(new Vector2(3f, -4f), incoming.ReadVector2());
                Assert.False(incoming.ReadBoolean());
                Assert.Equal("second", Next(client, NetIncomingMessageType.Data).ReadString());

                outgoing = client.CreateMessage();
                outgoing.Write((byte)9);
                outgoing.Write(new byte[] { 4, 5 });
                // UnreliableSequenced on channel 5; over loopback the test still expects it to
                // arrive.
                client.SendMessage(outgoing, NetDeliveryMethod.UnreliableSequenced, 5);
                incoming = Next(server, NetIncomingMessageType.Data);
                Assert.Same(connection, incoming.SenderConnection);
                Assert.Equal(9, incoming.ReadByte());
                // Position counts bits, so after the single byte it is 8.
                Assert.Equal(8, incoming.Position);
                // LengthBytes minus the byte already read leaves exactly the two bytes written.
                Assert.Equal(new byte[] { 4, 5 }, incoming.ReadBytes(incoming.LengthBytes - 1));
                Assert.Equal(1, server.ConnectionsCount);
            }
            finally
            {
                client.Shutdown("");
                server.Shutdown("");
            }
        }

        [Fact]
        public void RefusalsKicksAndShutdownsReachTheClientWithTheirReason()
        {
            NetServer server = StartServer(27191);
            NetClient stranger = Connect("Another_app", 27191);
            NetClient client = Connect(AppId, 27191);
            NetClient other = null;
            try
            {
                // The stranger with another application identifier is refused with this reason.
                Assert.Equal("Wrong application identifier!", NextStatus(stranger, NetConnectionStatus.Disconnected));

                NextStatus(client, NetConnectionStatus.Connected);
                NetIncomingMessage status = Next(server, NetIncomingMessageType.StatusChanged);
                // Earlier statuses are skipped until Connected gives the client's connection on
                // the server side.
                while ((NetConnectionStatus)status.ReadByte() != NetConnectionStatus.Connected)
                    status = Next(server, NetIncomingMessageType.StatusChanged);
                // Disconnecting from the server side delivers the reason to the client, which then
                // has no server connection.
                status.SenderConnection.Disconnect("Kicked by an admin.");
                Assert.Equal("Kicked by an admin.", NextStatus(client, NetConnectionStatus.Disconnected));
                Assert.Null(client.ServerConnection);

                other = Connect(AppId, 27191);
                NextStatus(other, NetConnectionStatus.Connected);
                // Shutting the server down sends its reason to the remaining client. The server is
                // then replaced by a new one on the same port, which the finally block shuts down.
                server.Shutdown("Restarting...");
                Assert.Equal("Restarting...", NextStatus(other, NetConnectionStatus.Disconnected));
                server = StartServer(27191);
            }
            finally
            {
                stranger.Shutdown("");
                client.Shutdown("");
                other?.Shutdown("");
                server.Shutdown("");
            }
        }

        [Fact]
        public void DiscoveryRequestGetsTheServersResponseThroughTheCallback()
        {
            NetServer server = StartServer(27192);
            NetPeerConfiguration config = new NetPeerConfiguration(AppId);
            // The client must enable DiscoveryResponse to receive replies. Setting the broadcast
            // address to loopback makes DiscoverLocalPeers reach the server on this machine.
            config.SetMessageTypeEnabled(NetIncomingMessageType.DiscoveryResponse, true);
            config.BroadcastAddress = IPAddress.Loopback;
            NetClient stranger = new NetClient(new NetPeerConfiguration("Another_app"));
            NetClient client = new NetClient(config);
            ConcurrentQueue<NetIncomingMessage> responses = new ConcurrentQueue<NetIncomingMessage>();
            // The callback is registered with no synchronization context on this thread. Each call
            // moves one message from the client into responses, which the test polls.
            SynchronizationContext.SetSynchronizationContext(null);
            client.RegisterReceivedCallback(peer => responses.Enqueue(client.ReadMessage()));
            stranger.Start();
            client.Start();
            try
            {
                stranger.DiscoverKnownPeer(new IPEndPoint(IPAddress.Loopback, 27192));
                client.DiscoverLocalPeers(27192);
                // The reply is addressed to the sender of this request.
                NetIncomingMessage request = Next(server, NetIncomingMessageType.DiscoveryRequest);
                NetOutgoingMessage response = server.CreateMessage();
                response.Write("Test server");
                response.Write(3);
                server.SendDiscoveryResponse(response, request.SenderEndPoint);

                NetIncomingMessage incoming = null;
                Stopwatch watch = Stopwatch.StartNew();
                // Polls for up to 5 s; if nothing arrives, incoming stays null.
                while (!responses.TryDequeue(out incoming) && watch.Elapsed.TotalSeconds < 5)
                    Thread.Sleep(5);
                Assert.Equal(NetIncomingMessageType.DiscoveryResponse, incoming.MessageType);
                Assert.Equal(27192, incoming.SenderEndPoint.Port);
                Assert.Equal("Test server", incoming.ReadString());
                Assert.Equal(3, incoming.ReadInt32());
                // Nothing else is waiting on the server, so no request from the stranger with the
                // other application identifier is there either.
                Assert.Null(server.ReadMessage());
            }
            finally
            {
                stranger.Shutdown("");
                client.Shutdown("");
                server.Shutdown("");
            }
        }
    }
}
