/*
 * Builds the in-game pause menu for multiplayer: a dark 800-pixel backdrop and a menu of six items
 * inside a ScreenGroup. Map Info, Server Info and Options open child screens through that group.
 * Suicide and Quit Game open a confirmation dialog that is kept in screenConfirm until one of its
 * callbacks removes it. Update, input and drawing are all handed to the menu, and ReloadInterface
 * only stretches the backdrop and refreshes the menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;
using Telrerex.Game.Screens;
using Telrerex.Game.Core;
using Telrerex.Engine.Interface;

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerMenu : ScreenMultiplayerUiBase
	{
		Box boxMain;
		Menu menuMain;
		public MenuStandardItem itemResume, itemSuicide, itemMap, itemServer, itemOptions, itemExit;
		ScreenConfirm screenConfirm;

		public ScreenMultiplayerMenu(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		/// <summary>
		/// Loads all the necessary content.
		/// </summary>
		public override void LoadContent()
		{
			CanFocus = true;
			// Child screens opened through Group.Open belong to this group, and UnloadContent
			// closes the whole group.
			Group = new ScreenGroup(Manager, this, false);
			// The height starts at 0 and is set to the screen height in ReloadInterface.
			boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

			menuMain = new Menu(Manager, "Multiplayer", false);
			menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
			// This item is both the menu's cancel item and itemResume, so the cancel key runs the
			// same action. It copies the multiplayer crosshair type, color and translucency from
			// the configuration onto the game screen's crosshair, then hides the menu.
			menuMain.cancelItem = new MenuStandardItem("Resume", () =>
			{
				screenDefault.crosshair.type = Manager.Configuration.mpCrosshairType;
				screenDefault.crosshair.color = Manager.Configuration.mpCrosshairColor;
				screenDefault.crosshair.translucent = Manager.Configuration.mpCrosshairTranslucent;

				Hide(false);
			})
			{
				tip = "Goes back to the game.",
			};
			menuMain.AddItems(
				itemResume = (MenuStandardItem)menuMain.cancelItem,
				itemSuicide = new MenuStandardItem("Suicide", () =>
				{
					// The dialog is stored in a field so that UnloadContent can remove it if it is
					// still open, and each callback clears the field once the dialog is removed.
					screenConfirm = Manager.ShowConfirm("Suicide", "Do you really want to commit suicide?", null, null);
					screenConfirm.OnCancel = () =>
					{
						Manager.RemoveScreen(screenConfirm);
						screenConfirm = null;
					};
					screenConfirm.OnConfirm = () =>
					{
						Manager.RemoveScreen(screenConfirm);
						Hide(false);
						screenConfirm = null;

						// The request is sent only after the dialog is removed and the menu is
						// hidden, and it always uses SuicideCause.BadLuck.
						screenDefault.network.SendSuicideRequest(SuicideCause.BadLuck);
					};
					Manager.AddScreen(screenConfirm, ScreenState.Active);
				})
				{
					// Starts disabled; the item is public, so its enabled state can be changed
					// from outside this class.
					tip = "Allows your player to commit suicide.",
					enabled = false,
				},
				itemMap = new MenuStandardItem("Map Info", () =>
				{
					Group.Open(new ScreenMultiplayerMenuMap(screenDefault), true, true);
				})
				{
					tip = "See more information about this map and game mode.",
				},
				itemServer = new MenuStandardItem("Server Info", () =>
				{
					// The detail screen receives the remote endpoint of the client's current
					// server connection.
					Group.Open(new ScreenBrowserDetail(this, screenDefault.network.clientMain.ServerConnection.RemoteEndPoint, false), true, true);
				})
				{
					tip = "See more information about this server.",
				},
				itemOptions = new MenuStandardItem("Options", () =>
				{
					Group.Open(new ScreenOptions(), true, true);
				})
				{
					tip = "Change the game's settings.",
				},

				itemExit = new MenuStandardItem("Quit Game", () =>
				{
					screenConfirm = Manager.ShowConfirm("Quit to Main Menu", "If you press OK, the game will exit.", null, null);
					screenConfirm.OnCancel = () =>
					{
						Manager.RemoveScreen(screenConfirm);
						screenConfirm = null;
					};
					screenConfirm.OnConfirm = () =>
					{
						// Clears the stored reason title and message, removes the dialog and the
						// game screen, then shows the last screen of the main group.
						Manager.screenDefaultReasonTitle = "";
						Manager.screenDefaultReasonMessage = "";

						Manager.RemoveScreen(screenConfirm);
						Manager.RemoveScreen(screenDefault);
						Manager.mainGroup.LastScreen.Show();
					};
					Manager.AddScreen(screenConfirm, ScreenState.Active);
				})
				{
					tip = "Quits to the Main Menu"
				}
			);

			// The base content is loaded before ReloadInterface, so the backdrop height and menu
			// layout are set last.
			base.LoadContent();
			ReloadInterface();
		}

		/// <summary>
		/// Refreshes all the interface. Called when the resolution changes.
		/// </summary>
		public override void ReloadInterface()
		{
			boxMain.Height = Manager.Configuration.screenHeight;
			menuMain.Refresh();
		}

		/// <summary>
		/// Unloads all loaded content.
		/// </summary>
		public override void UnloadContent()
		{
			// Removes a confirmation dialog that is still open so it does not outlive the menu.
			if (screenConfirm != null)
				Manager.RemoveScreen(screenConfirm);

			Group.CloseGroup(false);
			base.UnloadContent();
		}

		/// <summary>
		/// Main update routine.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			menuMain.Update();
		}

		/// <summary>
		/// Handles user input.
		/// </summary>
		public override void UpdateInput(GameTime gameTime)
		{
			menuMain.UpdateInput();
		}

		/// <summary>
		/// Draws on the screen.
		/// </summary>
		public override void DrawScreen(GameTime gameTime)
		{
			Manager.Batch.Begin();
			boxMain.Draw(Manager.Batch);
			menuMain.Draw(Manager.Batch);
			Manager.Batch.End();
		}
	}
}
