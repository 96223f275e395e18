// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
using System.Collections.Generic;
using System.Net;

namespace Lidgren.Network
{
    /// <summary>
    /// Settings of a peer: its application id, port and the message types it lets through.
    /// </summary>
    public class NetPeerConfiguration
    {
        private readonly HashSet<NetIncomingMessageType> disabled = new HashSet<NetIncomingMessageType>
        {
            NetIncomingMessageType.ConnectionApproval, NetIncomingMessageType.UnconnectedData, NetIncomingMessageType.VerboseDebugMessage
        };

        public NetPeerConfiguration(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }

        internal string AppIdentifier { get; }

        public int Port { get; set; }

        public bool EnableUPnP { get; set; }

        /// <summary>Where DiscoverLocalPeers sends its requests: the environment setting LIDGREN_BROADCAST_ADDRESS, else the LAN broadcast.</summary>
        public IPAddress BroadcastAddress { get; set; } = IPAddress.Parse(System.Environment.GetEnvironmentVariable("LIDGREN_BROADCAST_ADDRESS") ?? "255.255.255.255");

        public void EnableMessageType(NetIncomingMessageType type)
        {
            disabled.Remove(type);
        }

        public void SetMessageTypeEnabled(NetIncomingMessageType type, bool enabled)
        {
            if (enabled)
                disabled.Remove(type);
            else
                disabled.Add(type);
        }

        internal bool IsMessageTypeEnabled(NetIncomingMessageType type)
        {
            return !disabled.Contains(type);
        }
    }
}
