/*
 * A modal confirmation dialog: a dimmed full-screen backdrop, a centred window sized from its
 * wrapped title and message, and an OK button with an optional Cancel button. LoadContent builds
 * the widgets at zero positions and then calls ReloadContent, which lays them out from the display
 * size, so a resize only needs ReloadContent again. Each frame UpdateInput checks Cancel before
 * OK, runs the matching callback, sets Manager.CancelFocus and, when ExitOnAnyClick is set,
 * removes the screen from the manager.
 */
using Telrerex.Engine.Interface;
using Telrerex.Game.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Telrerex.Game.Screens
{
	public class ScreenConfirm : Screen
	{
		Box boxBackground;
		Box boxWindow;
		Label labelTitle;
		Label labelMessage;
		Button buttonConfirm;
		Button buttonCancel;

		/// <summary>
		/// The constructor always overwrites these defaults, and its cancel parameter defaults to
		/// false, so a dialog shows only OK unless a caller asks for Cancel.
		/// </summary>
		bool cancel = true;
		string title = "Oh my, an alert!";
		string message = "What should we do?!";

		/// <summary>
		/// Both callbacks start as no-op delegates, so the dialog can be shown and answered before
		/// a caller assigns them.
		/// </summary>
		public System.Action OnConfirm = () => { };
		public System.Action OnCancel = () => { };

		public bool ExitOnAnyClick = true;

		public ScreenConfirm(string title, string message, bool cancel = false)
		{
			this.title = title;
			this.message = message;
			this.cancel = cancel;
			CanFocus = true;
			CanPreDraw = true;
		}

		public override void LoadContent()
		{
			labelTitle = new Label(Program.fontTitle, title, 540)
			{
			};

			labelMessage = new Label(Program.fontSubtitle, message, 540)
			{
				Position = new Vector2(20, labelTitle.Bottom + 10)
			};

			// Window height is the title, a 10 px gap, the message, and 95 px for the top margin
			// and the button row. For example, a 30 px title and a 40 px message give 30 + 10 + 40
			// + 95 = 175.
			float windowHeight = labelTitle.Height + 10 + labelMessage.Height + 95;

			// ReloadContent resets both sides of the backdrop to the display size.
			boxBackground = new Box(Globals.TextureBlank, 0, 0, Manager.DisplayWidth, Manager.DisplayWidth, Color.Black * 0.7f);
			boxWindow = new Box(Globals.TextureBlank, 0, 0, 580, windowHeight, Color.Black * 0.9f);

			buttonCancel = new Button(Globals.TextureBlank, Program.fontSubtitle, "Cancel", Vector2.Zero, Vector2.Zero, 110, 35, true)
			{
				visible = cancel,
				enabled = cancel,
			};

			buttonConfirm = new Button(Globals.TextureBlank, Program.fontSubtitle, "OK", Vector2.Zero, Vector2.Zero, 80, 35, true);

			base.LoadContent();
			ReloadContent();
		}

		public override void ReloadContent()
		{
			boxBackground.Width = Manager.DisplayWidth;
			boxBackground.Height = Manager.DisplayHeight;

			boxWindow.Center(boxBackground.Width, boxBackground.Height);

			labelTitle.Position = new Vector2(boxWindow.Left + 20, boxWindow.Top + 20);
			labelMessage.Position = new Vector2(labelTitle.Left, labelTitle.Bottom + 10);

			buttonCancel.Position = new Vector2(boxWindow.Right - buttonCancel.Width - 15, boxWindow.Bottom - buttonCancel.Height - 15);
			// With Cancel present, OK sits 15 px left of it. Without Cancel, OK takes Cancel's
			// slot 15 px from the window's right edge. In both cases it shares Cancel's row.
			buttonConfirm.Position = new Vector2((cancel ? buttonCancel.X : boxWindow.Right) - buttonConfirm.Width - 15, buttonCancel.Y);

			base.ReloadContent();
		}

		public override void UpdateInput(GameTime gameTime)
		{
			base.UpdateInput(gameTime);

			bool press = Manager.Input.Cancelled(Manager.Configuration.KEY_OPTION_CANCEL);
			bool submit = Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_CONFIRM);

			// Cancel is tested first, so if both buttons report a click in one frame, only the
			// cancel path runs.
			if (buttonCancel.Clicked(Manager.Input, press))
			{
				Manager.CancelFocus = true;

				if (OnCancel != null)
				{
					OnCancel();
				}

				if (ExitOnAnyClick)
				{
					Manager.RemoveScreen(this);
				}
			}
			else if (buttonConfirm.Clicked(Manager.Input, submit || (!cancel && press)))
			{
				// This branch also fires on the cancel key when there is no Cancel button, so a
				// single-button alert closes with either key.
				Manager.CancelFocus = true;

				if (OnConfirm != null)
				{
					OnConfirm();
				}

				if (ExitOnAnyClick)
				{
					Manager.RemoveScreen(this);
				}
			}
		}

		public override void Draw(GameTime gameTime)
		{
			// Drawn back to front: backdrop, window, text, then buttons.
			Manager.Batch.Begin();

			boxBackground.Draw(Manager.Batch);
			boxWindow.Draw(Manager.Batch);
			labelTitle.Draw(Manager.Batch);
			labelMessage.Draw(Manager.Batch);
			buttonCancel.Draw(Manager.Batch);
			buttonConfirm.Draw(Manager.Batch);

			Manager.Batch.End();
		}
	}
}
