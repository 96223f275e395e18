/*
 * Byte-sized outcomes a menu item reports after handling input.
 */
namespace Telrerex.Game
{
    public enum MenuItemInputResult : byte
    {
        None = 0,
        Changed,
        Selected,
        Prevent,
    }
}
