// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
namespace Lidgren.Network
{
    /// <summary>
    /// What an incoming message is.
    /// </summary>
    public enum NetIncomingMessageType : byte
    {
        StatusChanged,
        UnconnectedData,
        ConnectionApproval,
        Data,
        Receipt,
        DiscoveryRequest,
        DiscoveryResponse,
        VerboseDebugMessage,
        DebugMessage,
        WarningMessage,
        ErrorMessage
    }
}
