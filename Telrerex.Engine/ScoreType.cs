/*
 * Lists the kinds of scoring events, from kills to point, reactor-base and flag actions, with
 * several having a matching Assist member; None is 0.
 */
using Lidgren.Network;
using Telrerex.Engine.Variables;
using Telrerex.Engine.Components;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine
{
    public enum ScoreType : byte {
        None,
        Kill,
        KillFF,
        PointNeutralized,
        PointNeutralizedAssist,
        PointCaptured,
        PointCapturedAssist,
        BaseArmed,
        BaseArmedAssist,
        BaseDefused,
        BaseDefusedAssist,
        BaseBlown,
        FlagTaken,
        FlagPickedUp,
        FlagReturned,
        FlagCaptured
    };
}
