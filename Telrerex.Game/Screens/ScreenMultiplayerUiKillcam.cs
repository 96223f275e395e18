/*
 * Shows a killcam panel after the local player dies: who killed them, the killer's remaining
 * health, and the weapon name and icon. ShowKillcam fills the panel, picks the player to follow
 * and starts a countdown. Update then moves the camera toward that player and ends the killcam
 * when the countdown runs out. Cancel, confirm or a right click ends it early; other input goes to
 * the chat keys. HideKillcam hides this screen and shows the spawn screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Telrerex.Engine;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Components;

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerUiKillcam : ScreenMultiplayerUiBase
	{
		Box boxMain;
		Label killedByLabel, playerNameLabel, playerHealthLabel, playerWeaponLabel;
		Rectangle weaponPosition, weaponSprite;
		Color weaponColor;

		/// <summary>
		/// Despite its name, this counts down the remaining killcam time. It stays 0 until
		/// ShowKillcam is called, so an earlier Update would hide the killcam at once.
		/// </summary>
		float timeElapsed = 0F;
		/// <summary>
		/// If true, the camera will zoom in completely to the player's position.
		/// </summary>
		bool interpolateFollow = true;
		/// <summary>
		/// The time interval to interpolate the camera.
		/// </summary>
		float timeInterp = 4F;
		/// <summary>
		/// Set by ShowKillcam; while it is null, Update leaves the camera alone.
		/// </summary>
		Player playerToFollow = null;

		public ScreenMultiplayerUiKillcam(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		/// <summary>
		/// Loads all the necessary content.
		/// </summary>
		public override void LoadContent()
		{
			CanFocus = true;
				
			killedByLabel = new Label(Program.fontChat, "Killed by...")
			{
				Color = Color.White * 0.5F,
			};
			playerNameLabel = new Label(Program.fontSubtitle, "Player name")
			{
				Color = Color.White,
			};
			playerHealthLabel = new Label(Program.fontChat, "Player health")
			{
				Color = Color.White * 0.5F,
			};
			playerWeaponLabel = new Label(Program.fontChat, "Weapon name")
			{
				Color = Color.White,
			};

			// The icon texture is cut into 32 by 32 cells, and ShowKillcam moves weaponSprite to
			// the right cell.
			weaponPosition = new Rectangle(0, 0, 32, 32);
			weaponSprite = new Rectangle(0, 0, 32, 32);
			weaponColor = Color.White * 0.95F;

			// The height adds up three label rows plus 42 pixels of padding; the health label
			// shares the name row, so it is not counted.
			boxMain = new Box(Globals.TextureBlank, 0, 0, 400, (int)(killedByLabel.Height + playerNameLabel.Height + playerWeaponLabel.Height + 42), Color.Black * 0.8F);

			ReloadInterface();

			base.LoadContent();
		}

		/// <summary>
		/// REfreshes all the interface. Called when the resolution changes.
		/// </summary>
		public override void ReloadInterface()
		{
			// Centers the panel horizontally and places it 20 pixels above the bottom edge.
			boxMain.Left = (Manager.Configuration.screenWidth - boxMain.Width) / 2;
			boxMain.Top = Manager.Configuration.screenHeight - boxMain.Height - 20;

			killedByLabel.Position = new Vector2(boxMain.Left + 15, boxMain.Top + 15);
			playerNameLabel.Position = new Vector2(killedByLabel.Left + 42, killedByLabel.Bottom + 7);
			// Places the health label right after the name and centers it vertically on the name
			// row.
			playerHealthLabel.Position = new Vector2(playerNameLabel.Right + 10, playerNameLabel.Top + (playerNameLabel.Height - playerHealthLabel.Height) / 2);
			playerWeaponLabel.Position = new Vector2(playerNameLabel.Left, playerNameLabel.Bottom + 2);

			// The icon sits in the 42-pixel gap to the left of the name, level with its top.
			weaponPosition.X = (int)playerNameLabel.Left - 42;
			weaponPosition.Y = (int)playerNameLabel.Top;
		}

		/// <summary>
		/// Main update routine.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			if (playerToFollow != null && playerToFollow.active)
			{
				// With interpolateFollow set, the camera moves toward the killer over timeInterp;
				// otherwise it jumps straight to the killer's position.
				screenDefault.camera.Position = interpolateFollow ? Methods.Interpolate(screenDefault.camera.Position, playerToFollow.position, Globals.Delta, timeInterp, 2 ) : playerToFollow.position;
				playerToFollow.ActivateOverlay(false);
			}

			// The killcam hides itself once the countdown reaches zero or goes below it.
			timeElapsed -= Globals.Delta;
			if (timeElapsed <= 0)
				HideKillcam();
		}

		/// <summary>
		/// Handles user input.
		/// </summary>
		public override void UpdateInput(GameTime gameTime)
		{
			// Returning here skips the chat check for the frame in which the killcam closes.
			if (Manager.Input.KeyPressed(new[] { Manager.Configuration.KEY_OPTION_CANCEL, Manager.Configuration.KEY_OPTION_CONFIRM }) ||
				Manager.Input.RightClicked)
			{
				HideKillcam();
				return;
			}

			//Checks for common key inputs AKA the chat.
			screenDefault.CheckCommonKeyChat();
		}

		/// <summary>
		/// Draws on the screen.
		/// </summary>
		public override void DrawScreen(GameTime gameTime)
		{
			Manager.Batch.Begin();
			boxMain.Draw(Manager.Batch);
			killedByLabel.Draw(Manager.Batch);
			playerNameLabel.Draw(Manager.Batch);
			playerHealthLabel.Draw(Manager.Batch);
			playerWeaponLabel.Draw(Manager.Batch);

			Manager.Batch.Draw(screenDefault.textureIcons, weaponPosition, weaponSprite, weaponColor);
			Manager.Batch.End();
		}

		/// <summary>
		/// Shows the killcam.
		/// </summary>
		public void ShowKillcam(Player playerWhoKilled, DeathCause cause, string str, byte weapon)
		{
			playerToFollow = playerWhoKilled;
			timeElapsed = Consts.PLAYER_KILLCAM_TIME;

			// If the killer's index is the local player's own index, a self-kill message is shown.
			killedByLabel.Text = playerWhoKilled.index == screenDefault.network.playerIndex ? "You failed at life..." : "Killed by...";
			playerNameLabel.Text = playerWhoKilled.name;
			playerNameLabel.Color = playerWhoKilled.drawNameColor;
			// Health is cut down to an int, so a health of 37.9 shows as "(37 HP)".
			playerHealthLabel.Text = "(" + ((int)playerWhoKilled.health).ToString() + " HP)";

			switch (cause)
			{
				case DeathCause.ByWeapon:
					// The weapon byte is used as an index into screenDefault.weapons, and the icon
					// cell comes from that weapon's iconSprite.
					var refWeapon = screenDefault.weapons[weapon];

					playerWeaponLabel.Text = refWeapon.name;
					weaponSprite.X = (int)refWeapon.iconSprite.X;
					weaponSprite.Y = (int)refWeapon.iconSprite.Y;
					break;
				case DeathCause.ByMelee:
					// Melee, grenade and the default case use fixed cells on row 224, at x 32, 64
					// and 0. The default case shows the text the caller passed in.
					playerWeaponLabel.Text = "Melee";
					weaponSprite.X = 32;
					weaponSprite.Y = 224;
					break;
				case DeathCause.ByGrenade:
					playerWeaponLabel.Text = "Frag Grenade";
					weaponSprite.X = 64;
					weaponSprite.Y = 224;
					break;
				default:
					playerWeaponLabel.Text = str;
					weaponSprite.X = 0;
					weaponSprite.Y = 224;
					break;
			}

			// The layout is rebuilt because the new name changes the name label's width, and the
			// health label is placed after its right edge.
			ReloadInterface();
		}

		/// <summary>
		/// Hides the killcam and goes to the spawn screen.
		/// </summary>
		public void HideKillcam()
		{
			// The screen is hidden before the spawn screen is shown.
			Hide(false);
			screenDefault.screenSpawn.Show();
		}
	}
}
