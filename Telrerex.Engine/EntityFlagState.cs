/*
 * Byte-backed states: Base = 0, Player = 1, Loose = 2.
 */
namespace Telrerex.Engine
{
    public enum EntityFlagState : byte
    {
        Base,
        Player,
        Loose
    }
}
