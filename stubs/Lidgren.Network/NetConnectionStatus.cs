// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
namespace Lidgren.Network
{
    /// <summary>
    /// The state of a connection, sent as the first byte of a StatusChanged message.
    /// </summary>
    public enum NetConnectionStatus : byte
    {
        None,
        InitiatedConnect,
        Connected,
        Disconnecting,
        Disconnected
    }
}
