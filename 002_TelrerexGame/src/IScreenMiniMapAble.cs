using Microsoft.Xna.Framework;

namespace Telrerex.Game.Screens
{
	interface IScreenMinimapAble
	{
		/// <summary>
		/// Draws on the minimap, on the correct layer, with a specific scale value. Use this to deal with the minimap for a gamemode.
		/// </summary>
		void DrawMinimap(float scaleValue);
	}
}
