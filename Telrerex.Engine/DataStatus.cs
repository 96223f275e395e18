/*
 * Numbered from Unknown = 0 in declaration order, and ConnectStatus reuses these numbers, so
 * inserting or reordering members shifts every later code on both ends.
 */
namespace Telrerex.Engine
{
    /// <summary>
    /// The first byte of every data message, both ways.
    /// </summary>
    public enum DataStatus : byte
    {
        Unknown,
        ConnectHello,
        ConnectEntities,
        ConnectWeapons,
        ConnectSkills,
        ConnectPlayers,
        ConnectReady,
        StatusConnected,
        StatusDisconnected,
        GameWorld,
        GameStats,
        GameVoip,
        GameRcon,
        GameChat,
        GameSpawn,
        GameSwitch,
        GameEquip,
        GamePlayer,
        GameSuicide,
        FileMissing,
        FileHeader,
        FileBytes
    }
}
