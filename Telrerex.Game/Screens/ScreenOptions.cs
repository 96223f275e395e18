/*
 * Shows the top-level options menu over an 800-wide dark backdrop that spans the screen height.
 * The Gameplay, Keyboard, Audio and Video entries each open their sub-screen in the same screen
 * group, and Back closes this one.
 */
using Telrerex.Engine.Interface;
using Telrerex.Game.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Telrerex.Game.Screens
{
	internal class ScreenOptions : Screen
	{
		private Box boxMain;

		private Menu menuMain;

		public override void LoadContent()
		{
			CanFocus = true;
			boxMain = new Box(Globals.TextureBlank, 0f, 0f, 800f, 0f, Color.Black * 0.8f);
			menuMain = new Menu(Manager, "Options", false);
			menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
			// The same item serves as the cancel-key target and as the last visible entry.
			menuMain.cancelItem = new MenuStandardItem("Back", delegate
			{
				Group.CloseLast(true);
			})
			{
				paddingVertical = 20f,
				tip = "Goes back to the previous screen."
			};
			menuMain.AddItems(new MenuItem[]
			{
				new MenuStandardItem("Gameplay", delegate
				{
					Group.Open(new ScreenOptionsGameplay(), false, true);
				})
				{
					tip = "Change options that affect gameplay and Multiplayer."
				},
				new MenuStandardItem("Keyboard", delegate
				{
					Group.Open(new ScreenOptionsKeyboard(), false, true);
				})
				{
					tip = "Change key bindings."
				},
				new MenuStandardItem("Audio", delegate
				{
					Group.Open(new ScreenOptionsAudio(), false, true);
				})
				{
					tip = "Change audio settings."
				},
				new MenuStandardItem("Video", delegate
				{
					Group.Open(new ScreenOptionsVideo(), false, true);
				})
				{
					tip = "Change video settings, like resolution or vertical synchronization."
				},
				menuMain.cancelItem
			});
			base.LoadContent();
			// The backdrop starts with height 0; ReloadContent sizes it to the screen and
			// refreshes the menu layout.
			ReloadContent();
		}

		public override void ReloadContent()
		{
			boxMain.Height = Manager.Configuration.screenHeight;
			menuMain.Refresh();
		}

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
			Manager.Batch.End();
		}
	}
}
