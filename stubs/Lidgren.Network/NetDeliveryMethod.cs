// Replacement of the Lidgren network library (not served by any package registry), written from its callers;
// the transport is LiteNetLib.
namespace Lidgren.Network
{
    /// <summary>
    /// How a message is delivered.
    /// </summary>
    public enum NetDeliveryMethod : byte
    {
        Unknown,
        Unreliable,
        UnreliableSequenced,
        ReliableUnordered,
        ReliableSequenced,
        ReliableOrdered
    }
}
