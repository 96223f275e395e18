/*
 * Has no named members, so any value besides the default 0 can come only from a cast.
 */
namespace Telrerex.Engine
{
    public enum EntityLooseState : byte
    {
    }
}
