/*
 * Lists the states a screen can be added to the manager with.
 */
namespace Telrerex.Game.Core
{
    public enum ScreenState
    {
        Active = 0,
        Invisible,
        Inactive,
    }
}
