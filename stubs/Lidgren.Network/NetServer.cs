// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
using System;
using LiteNetLib;

namespace Lidgren.Network
{
    /// <summary>
    /// A peer that accepts connections from clients with its application id.
    /// </summary>
    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration config)
            : base(config)
        {
            listener.ConnectionRequestEvent += Approve;
        }

        public int ConnectionsCount { get { return manager.ConnectedPeersCount; } }

        public void SendToAll(NetOutgoingMessage msg, NetConnection except, NetDeliveryMethod method, int sequenceChannel)
        {
            byte[] bytes = msg.ToArray();
            foreach (NetConnection connection in Connections)
                if (connection != except)
                    connection.Send(bytes, method, sequenceChannel);
        }

        /// <summary>
        /// Accepts or rejects on the application id alone and never queues a ConnectionApproval
        /// message, even when that type is enabled; Lidgren hands such requests to the application,
        /// which approves or denies them.
        /// </summary>
        private void Approve(ConnectionRequest request)
        {
            NetIncomingMessage hail = new NetIncomingMessage(NetIncomingMessageType.ConnectionApproval, request.Data.GetRemainingBytes(), null, request.RemoteEndPoint);
            string appIdentifier = null;
            long id = 0;
            try
            {
                appIdentifier = hail.ReadString();
                id = hail.ReadInt64();
            }
            catch (IndexOutOfRangeException)
            {
            }

            if (appIdentifier == Configuration.AppIdentifier)
            {
                Accepted(request.RemoteEndPoint, id);
                request.Accept();
                return;
            }
            request.Reject(Pack("Wrong application identifier!"));
            ReleaseStatus(new NetConnection(this, null, request.RemoteEndPoint, id), NetConnectionStatus.Disconnected, "Wrong application identifier!");
        }
    }
}
