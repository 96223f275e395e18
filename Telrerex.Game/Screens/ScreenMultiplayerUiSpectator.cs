/*
 * Runs the spectator overlay for a multiplayer match. It draws a bottom panel with a back button,
 * previous/next arrows and a center button that shows who is being followed. The camera either
 * pans freely from the keyboard or tracks a followed player. Follow state is hasPlayerFocus,
 * focusedPlayerIndex and focusedPlayerObject: GoToPlayer and SpectatorPlayerChange set it,
 * DisableFollow clears it, and Update reads it every frame to move the camera and refresh the
 * labels. Clicking the center button enters a listing mode with a sorted column of player buttons
 * above the panel. Picking a player or cancelling returns to normal mode.
 */
using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;
using Telrerex.Game;
using Telrerex.Game.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrerex.Game.Screens
{
	internal class ScreenMultiplayerUiSpectator : ScreenMultiplayerUiBase
	{
		public const string FOLLOWING_NOBODY = "Following Nobody";

		/// <summary>
		/// Tint for the center button when nobody is followed: white at 20% opacity.
		/// </summary>
		public Color FOLLOWING_NOBODY_COLOR = Color.White * 0.2f;

		public const int FOLLOWING_BUTTON_WIDTH = 250;

		public const int FOLLOWING_BUTTON_HEIGHT = 32;

		/// <summary>
		/// True while the player list is open; it switches both input routing in UpdateInput and
		/// what DrawScreen draws.
		/// </summary>
		private bool listingPlayers;

		private Box boxMain;

		/// <summary>
		/// Backdrop behind the center button; ChangeBoxBehindButton grows it upward to cover the
		/// player list while its bottom stays on the button.
		/// </summary>
		private Box boxBehindButton;

		private Label labelFollowingName;

		private Label labelFollowingStats;

		private Button buttonQuit;

		private Button buttonFocusPrev;

		private Button buttonFocusNext;

		private Button buttonFocusSelect;

		private Button buttonFocusCancel;

		/// <summary>
		/// Screen-sized catcher, rebuilt in ReloadInterface for the current resolution; in listing
		/// mode a click that hits no player row lands here and closes the list.
		/// </summary>
		private Button buttonFocusCancelFull;

		private bool hasPlayerFocus;

		/// <summary>
		/// Key into network.players; DisableFollow leaves it at its last value.
		/// </summary>
		private byte focusedPlayerIndex;

		/// <summary>
		/// Null whenever hasPlayerFocus is false, so Update's label refresh then shows the nobody
		/// text.
		/// </summary>
		private Player focusedPlayerObject;

		private List<ButtonPlayer> buttonPlayers;

		/// <summary>
		/// Keyboard-highlighted row in buttonPlayers, or -1 for none.
		/// </summary>
		private int buttonPlayersCurrent;

		public ScreenMultiplayerUiSpectator(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		public override void LoadContent()
		{
			CanFocus = true;
			boxMain = new Box(Globals.TextureBlank, 0f, 0f, 456f, 100f, Color.Black * 0.8f);
			boxMain.Center(Manager.Configuration.screenWidth, (Manager.Configuration.screenHeight - 50) * 2);
			buttonQuit = new Button(Globals.TextureBlank, Program.fontSubtitle, "Back", Vector2.Zero, Vector2.Zero, 110, 70, true);
			buttonFocusPrev = new Button(Globals.TextureBlank, Program.fontSubtitle, "<", Vector2.Zero, Vector2.Zero, 25, 70, true);
			buttonFocusNext = new Button(Globals.TextureBlank, Program.fontSubtitle, ">", Vector2.Zero, Vector2.Zero, 25, 70, true);
			buttonFocusSelect = new Button(Globals.TextureBlank, Program.fontSubtitle, "", Vector2.Zero, Vector2.Zero, 250, 70, true);
			buttonFocusCancel = new Button(Globals.TextureBlank, Program.fontSubtitle, "Back", Vector2.Zero, Vector2.Zero, 250, 70, true);
			buttonFocusSelect.OnButtonClick = delegate(Button e)
			{
				listingPlayers = true;
				CreatePlayerButtonList();
			};
			buttonFocusCancel.OnButtonClick = delegate(Button e)
			{
				listingPlayers = false;
				ChangeBoxBehindButton(70);
			};
			// Starts at the select button's size; ChangeBoxBehindButton later changes only its
			// height.
			boxBehindButton = new Box(Globals.TextureBlank, 0f, 0f, buttonFocusSelect.Width, buttonFocusSelect.Height, new Color(16, 16, 16) * 0.85f);
			labelFollowingName = new Label(Program.fontChat, FOLLOWING_NOBODY);
			labelFollowingStats = new Label(Program.fontChat, "");
			// Called before base.LoadContent because it positions the controls created above and
			// resets listing mode.
			ReloadInterface();
			base.LoadContent();
			Manager.MoveScreenToBefore(this, screenDefault.screenChat);
		}

		public override void ReloadInterface()
		{
			boxMain.Center(Manager.Configuration.screenWidth, (Manager.Configuration.screenHeight - 70) * 2);
			// Quit is 110 wide at Right-125, which leaves the same 15-pixel margin as the left
			// arrow.
			buttonQuit.Position = new Vector2(boxMain.Right - 125f, boxMain.Top + 15f);
			buttonFocusPrev.Position = new Vector2(boxMain.Left + 15f, boxMain.Top + 15f);
			// Select and cancel share one slot 1 pixel right of the 25-wide arrow; with left edge
			// L, prev spans L+15 to L+40, the slot starts at L+41 and next at L+292.
			buttonFocusSelect.Position = new Vector2(buttonFocusPrev.Right + 1, buttonFocusPrev.Y);
			buttonFocusCancel.Position = new Vector2(buttonFocusPrev.Right + 1, buttonFocusPrev.Y);
			buttonFocusNext.Position = new Vector2(buttonFocusSelect.Right + 1, buttonFocusPrev.Y);
			boxBehindButton.Position = new Vector2(buttonFocusSelect.X, buttonFocusSelect.Y);
			labelFollowingName.Position = new Vector2(buttonFocusSelect.X + 10, buttonFocusSelect.Y + 11);
			labelFollowingStats.Position = new Vector2(labelFollowingName.Left, labelFollowingName.Bottom);
			// Clears the keyboard highlight, then runs the cancel click, whose handler leaves
			// listing mode and resets the backdrop to 70 pixels.
			buttonPlayersCurrent = -1;
			buttonFocusCancel.TriggerClick();
			buttonFocusCancelFull = new Button(Globals.TextureBlank, Program.fontChat, " ", Vector2.Zero, Vector2.Zero, Manager.Configuration.screenWidth, Manager.Configuration.screenHeight, false);
		}

		public override void Update(GameTime gameTime)
		{
			if (hasPlayerFocus)
			{
				// A followed key that left the dictionary drops focus. In Team mode an inactive
				// player also drops focus so auto-follow can pick another; in other modes focus
				// stays but the camera stops moving.
				if (screenDefault.network.players.ContainsKey(focusedPlayerIndex))
				{
					if (!focusedPlayerObject.active && screenDefault.network.spectator == SpectatorMode.Team)
					{
						DisableFollow();
					}
					else if (focusedPlayerObject.active)
					{
						screenDefault.camera.Position = focusedPlayerObject.position;
						focusedPlayerObject.ActivateOverlay(false);
					}
				}
				else
				{
					DisableFollow();
				}
			}
			// Team-mode auto-follow: with no focus, GoToPlayer picks the last eligible player;
			// with none eligible it does nothing and retries next frame.
			if (screenDefault.network.spectator == SpectatorMode.Team && !hasPlayerFocus)
			{
				GoToPlayer(focusedPlayerIndex, false);
			}
			// Runs every frame; a null object yields the nobody text.
			UpdateFollowedPlayerLabels(focusedPlayerObject);
		}

		public override void UpdateInput(GameTime gameTime)
		{
			// Listing mode takes all input, so panning, zoom and arrows are ignored while it is
			// open.
			if (listingPlayers)
			{
				UpdateInputPlayers();
				return;
			}
			UpdateInputSpectator();
		}

		public void UpdateInputSpectator()
		{
			// The Back button or the cancel key closes the screen, and the return skips the rest
			// of the input.
			if (buttonQuit.Clicked(Manager.Input, Manager.Input.Cancelled(Manager.Configuration.KEY_OPTION_CANCEL)))
			{
				Group.CloseLast(true);
				return;
			}
			if (Manager.Input.KeyPressed(Manager.Configuration.KEY_SPECTATOR_HIDE))
			{
				overrideVisible = !overrideVisible;
			}
			// Free camera only when spectating is fully enabled or the local player is on the
			// Spectator team.
			if (screenDefault.network.spectator == SpectatorMode.Enabled || screenDefault.player.team == Team.Spectator)
			{
				Vector2 movement = Vector2.Zero;
				Vector2 position = screenDefault.camera.Position;
				float speed = Globals.ReturnFixed(5f);
				if (Manager.Input.KeyDown(Manager.Configuration.KEY_WALK_UP))
				{
					movement.Y -= speed;
				}
				if (Manager.Input.KeyDown(Manager.Configuration.KEY_WALK_DOWN))
				{
					movement.Y += speed;
				}
				if (Manager.Input.KeyDown(Manager.Configuration.KEY_WALK_LEFT))
				{
					movement.X -= speed;
				}
				if (Manager.Input.KeyDown(Manager.Configuration.KEY_WALK_RIGHT))
				{
					movement.X += speed;
				}
				if (Manager.Input.KeyDown(Manager.Configuration.KEY_SKILL))
				{
					// The skill key doubles the step: up+left gives (-2s, -2s), where s is
					// ReturnFixed(5).
					movement *= 2f;
				}
				if (movement != Vector2.Zero)
				{
					position += movement;
					// Keeps the camera inside 0..Right and 0..Bottom of the world rectangle; any
					// manual move drops the follow.
					position.X = MathHelper.Clamp(position.X, 0f, screenDefault.world.chunkWorldRect.Right);
					position.Y = MathHelper.Clamp(position.Y, 0f, screenDefault.world.chunkWorldRect.Bottom);
					screenDefault.camera.Position = position;
					DisableFollow();
				}
				float zoom = 0f;
				// Reset to zoom 1 wins over zoom in/out in the same frame; holding in/out changes
				// ZoomRes by a ReturnFixed(±0.01) step, clamped to 0.1–5.
				if (Manager.Input.KeyPressed(Manager.Configuration.KEY_SPECTATOR_ZOOM_NORMAL))
				{
					zoom = 0f;
					screenDefault.camera.ZoomRes = 1f;
				}
				else if (Manager.Input.KeyDown(Manager.Configuration.KEY_SPECTATOR_ZOOM_IN))
				{
					zoom += 0.01f;
				}
				else if (Manager.Input.KeyDown(Manager.Configuration.KEY_SPECTATOR_ZOOM_OUT))
				{
					zoom -= 0.01f;
				}
				if (zoom != 0f)
				{
					screenDefault.camera.ZoomRes = MathHelper.Clamp(screenDefault.camera.ZoomRes + Globals.ReturnFixed(zoom), 0.1f, 5f);
				}
			}
			// With no current focus, the previous arrow starts at the first eligible player and
			// next at the last. Otherwise the select button is polled with no key trigger, and its
			// click opens the list.
			if (buttonFocusPrev.Clicked(Manager.Input, Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_LEFT)))
			{
				GoToPlayer(focusedPlayerIndex, true);
			}
			else if (buttonFocusNext.Clicked(Manager.Input, Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_RIGHT)))
			{
				GoToPlayer(focusedPlayerIndex, false);
			}
			else
			{
				buttonFocusSelect.Clicked(Manager.Input, false);
			}
			screenDefault.CheckCommonKeyChat();
		}

		public void UpdateInputPlayers()
		{
			// The cancel button's own handler already closes the list.
			if (buttonFocusCancel.Clicked(Manager.Input, Manager.Input.Cancelled(Manager.Configuration.KEY_OPTION_CANCEL)))
			{
				return;
			}
			if (Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_DOWN))
			{
				// Rows stack upward from the panel with index 0 lowest, so Down lowers the index
				// and Up raises it, each wrapping at the ends.
				buttonPlayersCurrent = ((buttonPlayersCurrent > 0) ? (buttonPlayersCurrent - 1) : (buttonPlayers.Count - 1));
			}
			else if (Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_UP))
			{
				buttonPlayersCurrent = ((buttonPlayersCurrent < buttonPlayers.Count - 1) ? (buttonPlayersCurrent + 1) : 0);
			}
			if (Manager.Input.MouseMoved)
			{
				// Mouse motion hands highlighting back to mouse hover.
				buttonPlayersCurrent = -1;
			}
			int index = 0;
			foreach (ButtonPlayer buttonPlayer in buttonPlayers)
			{
				// A row fires on a mouse click or on confirm while it is highlighted. It closes
				// the list first, then jumps to that player's key and returns at once.
				if (buttonPlayer.button.Clicked(Manager.Input, Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_CONFIRM) && buttonPlayersCurrent == index))
				{
					buttonFocusCancel.TriggerClick();
					GoToPlayer(buttonPlayer.index);
					return;
				}
				buttonPlayer.Hover(Manager.Input, buttonPlayersCurrent == index);
				index++;
			}
			if (buttonFocusCancelFull.Clicked(Manager.Input, false))
			{
				buttonFocusCancel.TriggerClick();
			}
		}

		public override void DrawScreen(GameTime gameTime)
		{
			Manager.Batch.Begin();
			boxMain.Draw(Manager.Batch);
			boxBehindButton.Draw(Manager.Batch);
			buttonQuit.Draw(Manager.Batch);
			buttonFocusPrev.Draw(Manager.Batch);
			buttonFocusNext.Draw(Manager.Batch);
			// In listing mode the cancel button fills the select slot and the follow labels are
			// hidden.
			if (listingPlayers)
			{
				buttonFocusCancel.Draw(Manager.Batch);
				foreach (ButtonPlayer buttonPlayer in buttonPlayers)
				{
					buttonPlayer.button.Draw(Manager.Batch);
				}
			}
			else
			{
				buttonFocusSelect.Draw(Manager.Batch);
				labelFollowingName.Draw(Manager.Batch);
				labelFollowingStats.Draw(Manager.Batch);
			}
			Manager.Batch.End();
		}

		public bool CheckIfPlayerCanFocus(Player player)
		{
			// Enabled allows anyone, Team allows only the local player's team, and any other mode
			// allows nobody, which leaves the active list empty.
			return screenDefault.network.spectator == SpectatorMode.Enabled || (screenDefault.network.spectator == SpectatorMode.Team && player.team == screenDefault.player.team);
		}

		public List<byte> GetActivePlayerIndexes()
		{
			List<byte> list = new List<byte>();
			// The order follows the dictionary's enumeration, which sets the next/previous cycle.
			foreach (KeyValuePair<byte, Player> keyValuePair in screenDefault.network.players)
			{
				if (keyValuePair.Value.active && CheckIfPlayerCanFocus(keyValuePair.Value))
				{
					list.Add(keyValuePair.Key);
				}
			}
			return list;
		}

		public void GoToPlayer(byte current, bool previous)
		{
			List<byte> activePlayerIndexes = GetActivePlayerIndexes();
			if (activePlayerIndexes.Count <= 0)
			{
				return;
			}
			if (!hasPlayerFocus)
			{
				focusedPlayerIndex = activePlayerIndexes[previous ? 0 : (activePlayerIndexes.Count - 1)];
				focusedPlayerObject = screenDefault.network.players[focusedPlayerIndex];
				hasPlayerFocus = true;
				return;
			}
			// Cycles with wraparound: with active [2,5,9] and 9 followed, next wraps to 2 and
			// previous from 2 wraps to 9. A current key that is no longer eligible drops focus.
			int index = activePlayerIndexes.FindIndex((byte id) => id == current);
			if (index == -1)
			{
				DisableFollow();
				return;
			}
			if (previous)
			{
				if (index > 0)
				{
					index--;
				}
				else
				{
					index = activePlayerIndexes.Count - 1;
				}
			}
			else if (index < activePlayerIndexes.Count - 1)
			{
				index++;
			}
			else
			{
				index = 0;
			}
			focusedPlayerIndex = activePlayerIndexes[index];
			focusedPlayerObject = screenDefault.network.players[focusedPlayerIndex];
			hasPlayerFocus = true;
		}

		/// <summary>
		/// Direct jump used by list selection; an ineligible key drops focus instead.
		/// </summary>
		public void GoToPlayer(byte current)
		{
			List<byte> activePlayerIndexes = GetActivePlayerIndexes();
			if (activePlayerIndexes.Count <= 0)
			{
				return;
			}
			int index = activePlayerIndexes.FindIndex((byte id) => id == current);
			if (index == -1)
			{
				DisableFollow();
				return;
			}
			focusedPlayerIndex = activePlayerIndexes[index];
			focusedPlayerObject = screenDefault.network.players[focusedPlayerIndex];
			hasPlayerFocus = true;
		}

		public void UpdateFollowedPlayerLabels(Player player = null)
		{
			if (player == null)
			{
				buttonFocusSelect.boxNormal = FOLLOWING_NOBODY_COLOR;
				labelFollowingName.Text = FOLLOWING_NOBODY;
				labelFollowingStats.Text = "";
				return;
			}
			buttonFocusSelect.boxNormal = player.drawNameColor * 0.2f;
			// Outside Deathmatch the team name is appended in parentheses with "Team" removed from
			// its text.
			labelFollowingName.Text = string.Format("{0} {1}", player.name, (screenDefault.world.mode == GameMode.Deathmatch) ? "" : ("(" + player.team.ToString().Replace("Team", "") + ")"));
			labelFollowingStats.Text = string.Format("Health: {0}%\nK/D: {1}/{2}", player.health, player.kills, player.deaths);
		}

		public void DisableFollow()
		{
			hasPlayerFocus = false;
			focusedPlayerObject = null;
		}

		/// <summary>
		/// Sets focus from outside, checking only that the key exists and skipping the eligibility
		/// check.
		/// </summary>
		public void SpectatorPlayerChange(byte index)
		{
			if (!screenDefault.network.players.ContainsKey(index))
			{
				return;
			}
			hasPlayerFocus = true;
			focusedPlayerIndex = index;
			focusedPlayerObject = screenDefault.network.players[focusedPlayerIndex];
		}

		public void CreatePlayerButtonList()
		{
			// Rebuilt on each open from currently active, eligible players; each row stores its
			// sort keys as of this moment.
			buttonPlayers = new List<ButtonPlayer>();
			foreach (KeyValuePair<byte, Player> keyValuePair in screenDefault.network.players)
			{
				if (keyValuePair.Value.active && CheckIfPlayerCanFocus(keyValuePair.Value))
				{
					buttonPlayers.Add(new ButtonPlayer(keyValuePair.Key, keyValuePair.Value.name, keyValuePair.Value.kills, keyValuePair.Value.team, new Button(Globals.TextureBlank, Program.fontChat, string.Format("{0} {1}", keyValuePair.Value.name, (screenDefault.world.mode == GameMode.Deathmatch) ? "" : ("(" + keyValuePair.Value.team.ToString().Replace("Team", "") + ")")), new Vector2(buttonFocusCancel.X, buttonFocusCancel.Y), Vector2.Zero, FOLLOWING_BUTTON_WIDTH, FOLLOWING_BUTTON_HEIGHT, true)
					{
						boxNormal = keyValuePair.Value.drawNameColor * 0.2f
					}));
				}
			}
			if (buttonPlayers.Count > 0)
			{
				int index = 0;
				// LINQ ordering is stable, so the last sort, by team, is the main key, with kills
				// descending and then name breaking ties.
				buttonPlayers = buttonPlayers.OrderBy((ButtonPlayer p) => p.name).ToList();
				buttonPlayers = buttonPlayers.OrderByDescending((ButtonPlayer p) => p.kills).ToList();
				buttonPlayers = buttonPlayers.OrderBy((ButtonPlayer p) => p.team).ToList();
				foreach (ButtonPlayer buttonPlayer in buttonPlayers)
				{
					// Every row starts at the cancel button's position and moves up 33 pixels per
					// row: 32 of height plus a 1-pixel gap.
					buttonPlayer.button.Y -= (index + 1) * 33;
					index++;
				}
			}
			// Covers the rows plus the 70-pixel button slot, for example 3 players gives 33*3+71 =
			// 170.
			ChangeBoxBehindButton((buttonPlayers.Count > 0) ? (33 * buttonPlayers.Count + 71) : 70);
		}

		public void ChangeBoxBehindButton(int height = 70)
		{
			// Height is set before Bottom so the box grows upward from the select button.
			boxBehindButton.Height = height;
			boxBehindButton.Bottom = buttonFocusSelect.Bottom;
		}

		/// <summary>
		/// One list row: the player's dictionary key, its name, kills and team copied at creation
		/// for sorting, and its button.
		/// </summary>
		private class ButtonPlayer
		{
			public ButtonPlayer(byte index, string name, short kills, Team team, Button button)
			{
				this.index = index;
				this.name = name;
				this.kills = kills;
				this.team = team;
				this.button = button;
			}

			public void Hover(Input input, bool value)
			{
				// Passes the keyboard highlight flag along with the mouse rectangle so either can
				// show the hover.
				button.Hovered(input.MouseScreenRect, value);
			}

			public byte index;

			public string name;

			public short kills;

			public Team team;

			public Button button;
		}
	}
}
