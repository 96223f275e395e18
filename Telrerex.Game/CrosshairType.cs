/*
 * Defines crosshair colors and shapes; ManagerConfig clamps stored indices to these ten and three
 * members.
 */
namespace Telrerex.Game
{
    public enum CrosshairColor
    {
        White = 0,
        Black,
        LightRed,
        LightYellow,
        LightGreen,
        LightBlue,
        DarkRed,
        DarkYellow,
        DarkGreen,
        DarkBlue,
    }

    public enum CrosshairType
    {
        Standard = 0,
        Circle,
        Dot,
    }
}
