/*
 * Predator mode HUD: a round countdown centred near the top and, beneath it, a temporary message
 * that fades out. Update formats the time left from the network round clock, colours it orange-red
 * under 11 s and red under 6 s, and shows 0:00 once the match has ended. It also ages the message.
 * ShowMessage sets the text for a match-start or round-win event and parses the same aux string as
 * the message's lifetime.
 */
using System;
using Telrerex.Engine;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerUiModePredator : ScreenMultiplayerUiBase
	{
		Label labelMain;
		Label labelMessage;

		/// <summary>
		/// These drive the message fade. Both start at 0, which counts as expired, so no message
		/// shows until ShowMessage sets a limit.
		/// </summary>
		float timeLimit, timeElapsed;

		public ScreenMultiplayerUiModePredator(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		public override void LoadContent()
		{
			AddVisibilityCommand("draw.screen.predator");

			//Create labels
			labelMain = new Label(Program.fontSubtitle, "0")
			{
				Shadow = true,
				Position = new Vector2(0, 24),
				Opacity = 0.6f,
			};

			labelMessage = new Label(Program.fontChat, " ")
			{
				Shadow = true,
				Visible = false,
				Color = Color.White,
			};

			ReloadInterface();

			base.LoadContent();
		}

		public override void ReloadInterface()
		{
			labelMain.Left = (Manager.Configuration.screenWidth - labelMain.Width) / 2;

			labelMessage.Left = (Manager.Configuration.screenWidth - labelMessage.Width) / 2;
			labelMessage.Top = labelMain.Bottom + 2;
		}

		public override void Update(GameTime gameTime)
		{
			string time = "0:00";

			if (!screenDefault.Endmatch)
			{
				TimeSpan timeSpan = TimeSpan.FromSeconds(screenDefault.network.roundTimeLimit - screenDefault.network.roundTimeElapsed);
				// The custom TimeSpan format prints no sign, so a minus is added by hand once the
				// round runs past its limit. For example, 75 s left shows 01:15.
				time = ((timeSpan.TotalSeconds < 0) ? "-" : "") + timeSpan.ToString("mm':'ss");

				labelMain.Color = Color.White;

				// The checks run in order, so under 6 s the later red replaces orange-red.
				if (timeSpan.TotalSeconds < 11)
				{
					labelMain.Color = Color.OrangeRed;
				}

				if (timeSpan.TotalSeconds < 6)
				{
					labelMain.Color = Color.Red;
				}
			}

			labelMain.Text = time;
			labelMain.Left = (Manager.Configuration.screenWidth - labelMain.Width) / 2;

			if (timeElapsed >= timeLimit)
			{
				labelMessage.Visible = false;
			}
			else
			{
				labelMessage.Visible = true;
				// Opacity falls linearly from 0.6 to 0 across timeLimit. For example, halfway
				// through a 10 s message it is 0.3.
				labelMessage.Opacity = (1f - timeElapsed / timeLimit) * 0.6f;

				// timeElapsed advances by Globals.Delta each update. That step must be in the same
				// units as the aux value parsed into timeLimit.
				timeElapsed += Globals.Delta;
			}
		}

		public override void DrawScreen(GameTime gameTime)
		{
			Manager.Batch.Begin();

			labelMain.Draw(Manager.Batch);
			labelMessage.Draw(Manager.Batch);

			Manager.Batch.End();
		}

		public void ShowMessage(GameModeMessage message, string aux)
		{
			string messageFull = " ";

			switch (message)
			{
				case GameModeMessage.PredatorMatchStart:
					messageFull = "The match will start in " + aux + " seconds...";
					break;

				case GameModeMessage.PredatorRoundWinA:
					messageFull = "The Attackers win! New round in " + aux + " seconds...";
					break;

				case GameModeMessage.PredatorRoundWinB:
					messageFull = "The Predator wins! New round in " + aux + " seconds...";
					break;

				// Any other message returns early and leaves a running message and its timer
				// untouched.
				default:
					return;
			}

			// The text is wrapped to the screen width minus 300 px and recentred under the timer.
			labelMessage.Text = Label.Wrap(Program.fontChat, messageFull, Manager.Configuration.screenWidth - 300, Label.WrapType.Split);
			labelMessage.Left = (Manager.Configuration.screenWidth - labelMessage.Width) / 2;
			labelMessage.Top = labelMain.Bottom + 2;
			labelMessage.Visible = true;
			labelMessage.Opacity = 0.6f;

			timeElapsed = 0;
			// aux must parse with the engine's number style and culture. A non-numeric value makes
			// float.Parse throw after the label has already been made visible.
			timeLimit = float.Parse(aux, Constants.NumberStyle, Constants.NumberCulture);
		}
	}
}
