// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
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
