/*
 * Declares the byte-backed enums the engine shares for network status, regions, game modes, file
 * checks, team switches, teams, weapons, spectating and mode messages. They hold no logic, so
 * their numeric values are what code stores or compares.
 */
using Microsoft.Xna.Framework;
using Telrerex.Engine.Variables;

namespace Telrerex.Engine
{
    public enum UnconStatus : byte {
        None,
        MasterPing,
        MasterPong,
        Info
    };

    public enum Region : byte {
        World,
        USEast,
        USWest,
        SouthAmerica,
        Europe,
        Asia,
        Australia,
        MiddleEast,
        Africa
    };

    public enum GameMode : byte {
        Deathmatch,
        TeamDeathmatch,
        SquadDeathmatch,
        Domination,
        BaseAttack,
        GunRace,
        CaptureTheFlag,
        Predator,
        Convoy,
        Defusal,
        Invasion,
        Infection,
        Survival,
        Dungeon
    };

    public enum FileStatus : byte {
        None,
        MissingMap,
        MissingSet
    };

    public enum SwitchCause : byte {
        None,
        AllBalanced,
        TeamFull,
        TeamHigher,
        GameEnding,
        GameFlood
    };

    public enum SuicideCause : byte {
        None,
        BadLuck,
        OutOfBounds
    };

    /// <summary>
    /// Spectator is 0 and Everyone is 5, while the Team in Telrerex.Engine.Variables starts at
    /// None, so the same number names different members in the two enums.
    /// </summary>
    public enum Team : byte {
        Spectator,
        TeamA,
        TeamB,
        TeamC,
        TeamD,
        Everyone
    };

    /// <summary>
    /// This enum is int-backed and has gaps: Requests 0, UpdateWorld 1, UpdateStats 2, UpdateVoip 5
    /// and Files 10, so 3, 4 and 6 to 9 have no member.
    /// </summary>
    public enum MessageChannel : int {
        Requests,
        UpdateWorld,
        UpdateStats,
        UpdateVoip = 5,
        Files = 10
    };

    public enum WeaponSlot : byte {
        None,
        Primary,
        Secondary,
        Grenade,
    };

    public enum WeaponType : byte {
        None,
        Melee,
        Pistol,
        Revolver,
        Rifle,
        SMG,
        LMG,
        Shotgun,
        Launcher,
        Grenade
    };

    /// <summary>
    /// The five directions run from left to right, with Middle at 2 in the center.
    /// </summary>
    public enum WeaponShootDir : byte {
        LeftFull,
        LeftMid,
        Middle,
        RightMid,
        RightFull
    };

    public enum SpectatorMode : byte {
        Disabled,
        Enabled,
        Team
    };

    public enum GrenadeType : byte {
        None,
        Fragmentation,
        Flashbang,
        Smoke
    };

    public enum GameModeMessage : byte {
        None,
        PredatorMatchStart,
        PredatorRoundWinA,
        PredatorRoundWinB
    };
}
