/*
 * Declares the phases of a multiplayer session, from waiting and connecting through loading and
 * play to round end, match end and disconnection. It also declares an interface for screens that
 * draw a minimap at a zoom level, with or without given world bounds.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics;

using Lidgren.Network;

using Krypton;
using Krypton.Lights;
using Krypton.Common;
using ProjectMercury;

using Telrerex.Engine;
using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
    #region General
    enum MultiplayerStatus
    {
        Waiting = 0,
        Connecting,
        Loading,
        Playing,
        Endround,
        Endmatch,
        Disconnected,
    }
    #endregion

    interface IScreenMinimapAble
    {
        void DrawMinimap(float zoom);
        void DrawMinimap(BoundingRect worldBounds, float zoom);
    }
}
