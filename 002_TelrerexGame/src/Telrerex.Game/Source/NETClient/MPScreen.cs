using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics;

using Lidgren.Network;

using Krypton;
using Krypton.Lights;
using Krypton.Controls;
using Krypton.Common;
using ProjectMercury;

using Telrerex.Engine;
using Telrerex.Engine.Core;

using Telrerex.Engine.Utility;
using Telrerex.Game.Core;
using Telrerex.Game.Entities;
using Telrerex.Game.Networking;
using Telrerex.Game.Utility;
using Telrerex.Simulation;
using Telrerex.Simulation.Objects;
using Telrerex.Simulation.Objects.Entities;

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
