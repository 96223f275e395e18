// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
namespace Lidgren.Network
{
    /// <summary>
    /// A peer with one connection, to a server.
    /// </summary>
    public class NetClient : NetPeer
    {
        private NetConnection connection;

        public NetClient(NetPeerConfiguration config)
            : base(config)
        {
        }

        /// <summary>The connection to the server while it is connected, else null.</summary>
        public NetConnection ServerConnection
        {
            get { return connection != null && connection.Status == NetConnectionStatus.Connected ? connection : null; }
        }

        /// <summary>Connects, sending the application id and this peer's unique id.</summary>
        public NetConnection Connect(string host, int port)
        {
            NetOutgoingMessage hail = CreateMessage();
            hail.Write(Configuration.AppIdentifier);
            hail.Write(uniqueIdentifier);
            connection = Connection(manager.Connect(NetUtility.Resolve(host, port), hail.ToArray()));
            return connection;
        }

        public void Disconnect(string byeMessage)
        {
            if (connection != null)
                connection.Disconnect(byeMessage);
        }

        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method)
        {
            SendMessage(msg, method, 0);
        }

        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            if (ServerConnection != null)
                SendMessage(msg, connection, method, sequenceChannel);
        }
    }
}
