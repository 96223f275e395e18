/*
 * Shared base for the multiplayer overlay screens. Draw runs the base screen's drawing and then
 * the subclass's DrawScreen, but only while overrideVisible is true. ReloadContent calls
 * ReloadInterface before the base reload, so subclasses can rebuild their layout first.
 * AddVisibilityCommand registers a console command that flips overrideVisible, and UnloadContent
 * removes that command again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Telrerex.Engine;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Server;
using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
	abstract class ScreenMultiplayerUiBase : Screen
	{
		public ScreenMultiplayer screenDefault;
		public bool overrideVisible = true;
		public string overrideVisibleCommand = string.Empty;

		public override void LoadContent()
		{
			base.LoadContent();
		}

		public override void ReloadContent()
		{
			ReloadInterface();
			base.ReloadContent();
		}

		public virtual void ReloadInterface()
		{
		}

		public override void UnloadContent()
		{
			RemoveVisibilityCommand();
			base.UnloadContent();
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);
			if (overrideVisible)
				DrawScreen(gameTime);
		}

		public virtual void DrawScreen(GameTime gameTime)
		{
		}

		public void AddVisibilityCommand(string str)
		{
			overrideVisibleCommand = str;
			Manager.Console.AddFunction(this, str, delegate(ConsoleCommand command, ConsoleFunction function)
			{
				overrideVisible = !overrideVisible;
				Manager.Console.Write(string.Format("{0} is now {1}", command.Command, overrideVisible), ManagerConsole.COLOR_NORMAL);
			}, String.Empty, String.Empty, false, true);
		}

		public void RemoveVisibilityCommand()
		{
			// An empty name means no command was registered, so there is nothing to remove.
			if (overrideVisibleCommand != String.Empty)
				Manager.Console.RemoveFunction(this, overrideVisibleCommand);
		}
	}
}
