namespace Telrerex.Engine
{
    /// <summary>
    /// The server's names for the first byte of its messages: the same numbers as the DataStatus the client reads.
    /// </summary>
    public enum ConnectStatus : byte
    {
        /// <summary>
        /// Each name is tied to a DataStatus value, so both enums always agree. Use DataStatus
        /// members here, not plain numbers.
        /// </summary>
        Init = DataStatus.ConnectHello,
        AddEntities = DataStatus.ConnectEntities,
        AddWeapons = DataStatus.ConnectWeapons,
        AddSkills = DataStatus.ConnectSkills,
        AddPlayers = DataStatus.ConnectPlayers,
        SetReady = DataStatus.ConnectReady,
        AddKey = DataStatus.StatusConnected,
        Remove = DataStatus.StatusDisconnected,
        WorldUpdate = DataStatus.GameWorld,
        StatsUpdate = DataStatus.GameStats,
        VoipUpdate = DataStatus.GameVoip,
        SendMessage = DataStatus.GameRcon
    }
}
