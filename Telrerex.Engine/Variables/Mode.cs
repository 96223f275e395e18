/*
 * Defines the mode, team-count variant and team enums used by match variables.
 */
using Telrerex.Engine.Components;

namespace Telrerex.Engine.Variables
{
    /// <summary>
    /// Values are grouped by tens: Sandbox 0, Deathmatch to Arena 11 to 15, Survival and Dungeon 31
    /// and 32, and Domination to Invasion 51 to 55.
    /// </summary>
    public enum Mode : byte {
        Sandbox = 0,
        Deathmatch = 11,
        Elimination,
        GunRace,
        Predators,
        Arena,
        Survival = 31,
        Dungeon,
        Domination = 51,
        ReactorAttack,
        CaptureTheFlag,
        Convoy,
        Invasion
    };

    public enum ModeVariant : byte {
        FreeForAll,
        SingleTeam,
        DoubleTeam,
        TripleTeam,
        QuadTeam
    };

    public enum Team : byte {
        None,
        TeamA,
        TeamB,
        TeamC,
        TeamD
    };
}
