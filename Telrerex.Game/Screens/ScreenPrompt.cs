/*
 * Password-style prompt: a text field, a Confirm item and a Back item in a menu over a dark 800 px
 * panel. Confirm stays disabled while the field is empty; choosing it passes the text to Confirm.
 * Back runs Cancel and is registered as the menu's cancel item with the configured cancel key. The
 * screen never removes itself, which leaves closing to those callbacks. Tooltip replaces the help
 * and error texts, and TooltipChange shows a tip on the current item.
 */
using System;
using Telrerex.Engine.Interface;
using Telrerex.Game.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Game.Screens
{
	class ScreenPrompt : Screen
	{
		Box boxMain;
		Menu menuMain;
		MenuTextInputItem itemTextInput;
		MenuStandardItem itemConfirm;

		string title;

		public Action<string> Confirm = (string value) => { };
		public Action Cancel = () => { };

		string tipHelp = "To join this server, you must provide a password.";
		string tipError = "Please provide a valid password.";

		public ScreenPrompt(string title, string prompt, bool masked = false)
		{
			this.title = title;

			// The items are built in the constructor, before LoadContent, so Tooltip can update
			// them on a screen that has not loaded yet.
			itemTextInput = new MenuTextInputItem(prompt, () =>
			{
			}
			, () =>
			{
				// This callback enables Confirm only while the field holds at least one character.
				itemConfirm.enabled = itemTextInput.Value.Length > 0;
			})
			{
				masked = masked,
				tip = tipHelp,
			};

			itemConfirm = new MenuStandardItem("Confirm", () =>
			{
				// If Confirm is chosen with an empty field, the error tip is shown and Confirm is
				// not called.
				if (itemTextInput.Value.Length == 0)
				{
					TooltipChange(tipError);
					return;
				}

				Confirm(itemTextInput.Value);
			}
			)
			{
				paddingVertical = 20f,
				enabled = false,
				tip = tipHelp
			};
		}

		public override void LoadContent()
		{
			CanFocus = true;

			boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);
			menuMain = new Menu(Manager, title, true);
			menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
			menuMain.cancelItem = new MenuStandardItem("Back", () =>
			{
				Cancel();
			}
			)
			{
				paddingVertical = 10f,
				tip = "Goes back to the previous screen."
			};

			menuMain.AddItems(
				itemTextInput,
				itemConfirm,
				menuMain.cancelItem
				);

			base.LoadContent();
			ReloadContent();
		}

		public override void ReloadContent()
		{
			boxMain.Height = Manager.Configuration.screenHeight;
			menuMain.Refresh();
			// After each layout pass, selection returns to the text field at index 0.
			menuMain.ChangeCurrentItem(0, true);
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

		/// <summary>
		/// Only the help text reaches the items now. The error text waits until the Confirm guard
		/// needs it.
		/// </summary>
		public void Tooltip(string help = "", string error = "")
		{
			tipHelp = help;
			tipError = error;
			itemTextInput.tip = tipHelp;
			itemConfirm.tip = tipHelp;
		}

		public void TooltipChange(string tip)
		{
			// Forwards the tip to the menu with index -1 rather than a fixed item position.
			menuMain.ChangeCurrentTip(-1, tip);
		}
	}
}
