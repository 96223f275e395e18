/*
 * Byte-backed capture states, numbered from Neutral = 0 in order.
 */
namespace Telrerex.Engine
{
    public enum EntityCaptureState : byte
    {
        Neutral,
        Capturing,
        Captured,
        Neutralizing,
        NeutralizingSelf,
        CapturingSelf
    }
}
