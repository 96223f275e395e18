/*
 * Edits effects and music volume in steps of 10 from 0 to 100. Each choice is applied to Sound at
 * once as a preview, while Configuration changes only on Apply, which also saves to disk. Leaving
 * with unsaved changes asks whether to apply them. Back then resets Sound from Configuration,
 * which drops any preview that was not applied.
 */
using Telrerex.Engine.Interface;
using Telrerex.Game.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Telrerex.Game.Screens
{
	internal class ScreenOptionsAudio : Screen
	{
		private Box boxMain;

		private Menu menuMain;

		private MenuOptionItem itemVolumeEffects;

		private MenuOptionItem itemVolumeMusic;

		private bool changesMade;

		public override void LoadContent()
		{
			CanFocus = true;
			boxMain = new Box(Globals.TextureBlank, 0f, 0f, 800f, 0f, Color.Black * 0.8f);
			menuMain = new Menu(Manager, "Audio Options", false);
			menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
			menuMain.cancelItem = new MenuStandardItem("Back", delegate
			{
				// Only unsaved changes trigger the confirm dialog; either answer leaves the
				// screen.
				if (Changed)
				{
					Manager.ShowConfirm("Save changes", "You changed some settings. Do you want to apply them?", delegate
					{
						Apply();
						Back();
					}, delegate
					{
						Back();
					});
					return;
				}
				Back();
			})
			{
				paddingVertical = 20f,
				tip = "Goes back to the previous screen."
			};
			menuMain.AddItems(new MenuItem[]
			{
				itemVolumeEffects = new MenuOptionItem(Manager.textureIconsMenu, "Effects", delegate
				{
					// Live preview only; the stored setting is left as it was until Apply.
					Manager.Sound.VolumeEffects = short.Parse(itemVolumeEffects.Value);
					Changed = true;
				})
				{
					tip = "Changes the volume of all in-game effects."
				},
				itemVolumeMusic = new MenuOptionItem(Manager.textureIconsMenu, "Music", delegate
				{
					Manager.Sound.VolumeMusic = short.Parse(itemVolumeMusic.Value);
					Changed = true;
				})
				{
					tip = "Changes the volume of all in-game music."
				},
				menuMain.cancelItem
			});
			base.LoadContent();
			ReloadContent();
		}

		public override void ReloadContent()
		{
			boxMain.Height = Manager.Configuration.screenHeight;
			menuMain.Refresh();
			itemVolumeEffects.ResetItems();
			itemVolumeEffects.AddItems(new object[]
			{
				0,
				10,
				20,
				30,
				40,
				50,
				60,
				70,
				80,
				90,
				100
			});
			// The option index is the volume divided by 10 with integer division, so 70 selects
			// option 7 and 75 also selects option 7.
			itemVolumeEffects.ChangeOption(Manager.Configuration.clientVolumeEffects / 10);
			itemVolumeMusic.ResetItems();
			itemVolumeMusic.AddItems(new object[]
			{
				0,
				10,
				20,
				30,
				40,
				50,
				60,
				70,
				80,
				90,
				100
			});
			itemVolumeMusic.ChangeOption(Manager.Configuration.clientVolumeMusic / 10);
			// The choices now match the saved settings, so nothing is pending.
			Changed = false;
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

		private void Apply()
		{
			if (!Changed)
			{
				return;
			}
			// Values are parsed back from the chosen option text, which is always one of the
			// numbers 0 to 100.
			Manager.Configuration.clientVolumeEffects = short.Parse(itemVolumeEffects.Value);
			Manager.Configuration.clientVolumeMusic = short.Parse(itemVolumeMusic.Value);
			Manager.Sound.VolumeEffects = Manager.Configuration.clientVolumeEffects;
			Manager.Sound.VolumeMusic = Manager.Configuration.clientVolumeMusic;
			Manager.Configuration.Save(true);
			// Reselects the options from the saved values before the flag is cleared.
			ReloadContent();
			Changed = false;
		}

		private void Back()
		{
			// Restores the saved volumes, which undoes any unapplied preview before the screen
			// closes.
			Manager.Sound.VolumeEffects = Manager.Configuration.clientVolumeEffects;
			Manager.Sound.VolumeMusic = Manager.Configuration.clientVolumeMusic;
			Group.CloseLast(true);
		}

		private bool Changed
		{
			get
			{
				return changesMade;
			}
			set
			{
				changesMade = value;
			}
		}
	}
}
