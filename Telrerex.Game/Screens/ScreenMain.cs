/*
 * Title screen: a dark 800 px panel the full height of the screen, a menu of multiplayer and
 * settings entries, and a faint version label in the bottom-right corner. Each entry opens another
 * screen in the same group, except Quit, which asks for confirmation through the manager before
 * exiting. LoadContent builds everything once and then calls ReloadContent, which sizes the panel,
 * anchors the label and refreshes the menu from the configured screen size.
 */
using System;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;
using Telrerex.Game.Core;
using Microsoft.Xna.Framework;

namespace Telrerex.Game.Screens
{
	class ScreenMain : Screen
	{
		Box boxMain;
		Menu menuMain;

		//Structure
		Label labelVersion;

		public override void LoadContent()
		{
			CanFocus = true;

			// Height starts at 0 and is set to the screen height in ReloadContent.
			boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);
			menuMain = new Menu(Manager, "Telrerex", false)
			{
				styleWidth = 300,
			};
			labelVersion = new Label(Program.fontConsolas, "v" + Constants.Version + " (" + Constants.Build + ")")
			{
				Color = Color.Gray * 0.4f
			};

			// Label items only head the Multiplayer and Other sections. Each standard item carries
			// an action and a tip string.
			menuMain.AddItems(
				new MenuLabelItem("Multiplayer")
				, new MenuStandardItem("Direct Connect", () =>
				{
					Group.Open(new ScreenBrowserDirect());
				})
				{
					tip = "Connect to a server using IP and Port."
				}
				, new MenuStandardItem("Browse Favourites", () =>
				{
					Group.Open(new ScreenBrowserListFavourites());
				})
				{
					tip = "Browse through your favourite servers."
				}
				, new MenuStandardItem("Browse LAN", () =>
				{
					Group.Open(new ScreenBrowserListLan());
				})
				{
					tip = "Browse through servers on your local network."
				}
				, new MenuLabelItem("Other")
				{
					paddingTop = 20f
				}
				, new MenuStandardItem("Options", () =>
				{
					Group.Open(new ScreenOptions());
				})
				{
					tip = "Change the game's settings."
				}
				, new MenuStandardItem("Quit", () =>
				{
					// Exit is called only from the confirm callback, so nothing closes unless the
					// dialog is confirmed.
					Manager.ShowConfirm("Quit to Desktop", "If you press OK, the application will close.", () => Manager.Exit());
				})
				{
					tip = "Quit the game and go back to the desktop."
				}
				);

			base.LoadContent();
			ReloadContent();
		}

		public override void ReloadContent()
		{
			boxMain.Height = Manager.Configuration.screenHeight;

			// Setting Right and Bottom rather than Position keeps the label 5 px in from the
			// corner whatever its text width.
			labelVersion.Right = Manager.Configuration.screenWidth - 5;
			labelVersion.Bottom = Manager.Configuration.screenHeight - 5;

			menuMain.Refresh();
		}

		/// <summary>
		/// The menu is the only thing on this screen that updates or reads input.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			menuMain.Update();
		}

		public override void UpdateInput(GameTime gameTime)
		{
			menuMain.UpdateInput();
		}

		public override void Draw(GameTime gameTime)
		{
			Manager.Batch.Begin();

			boxMain.Draw(Manager.Batch);
			menuMain.Draw(Manager.Batch);
			labelVersion.Draw(Manager.Batch);

			Manager.Batch.End();
		}
	}
}
