/*
 * Byte-backed causes, numbered from ByWeapon = 0 in declaration order.
 */
namespace Telrerex.Engine
{
    public enum DeathCause : byte
    {
        ByWeapon,
        ByMelee,
        ByGrenade,
        BySuicide,
        ByRestart
    }
}
