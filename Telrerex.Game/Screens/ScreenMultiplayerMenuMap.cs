/*
 * Shows information about the current map: its name and author, a mode title and description, and
 * a 288 by 288 minimap drawn into a RenderTarget2D. ReloadInterface rebuilds the labels, replaces
 * the render target and lays everything out. Update redraws the minimap every frame so player
 * markers follow the game. The OK button, or any of the cancel, confirm, Space or Enter keys,
 * closes this screen through Group.CloseLast. RenderToTexture draws in two passes: world chunks
 * and restricted sections go through a scale matrix, and player markers are scaled by hand.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Components;
using Telrerex.Game.Screens;
using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerMenuMap : ScreenMultiplayerUiBase
	{
		Box boxMain;
		Button buttonMain;
		Label mapName, mapAuthor;
		Label mapMode, mapModeDescription;
		Rectangle mapRectangle;
		RenderTarget2D mapRender;

		public ScreenMultiplayerMenuMap(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		/// <summary>
		/// Loads all the necessary content.
		/// </summary>
		public override void LoadContent()
		{
			CanFocus = true;

			// The backdrop is 800 wide; its height is set to the screen height in ReloadInterface.
			boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

			// The button is created at the origin and positioned in ReloadInterface.
			buttonMain = new Button(Globals.TextureBlank, Program.fontSubtitle, "OK", Vector2.Zero, Vector2.Zero, 100, 50, true);
			buttonMain.OnButtonClick += (e) =>
			{
				// Closes the last screen in the group, returning to the screen that opened this
				// one.
				Group.CloseLast(true);
			};

			base.LoadContent();
			ReloadInterface();
		}

		/// <summary>
		/// Refreshes all the interface. Called when the resolution changes.
		/// </summary>
		public override void ReloadInterface()
		{
			boxMain.Height = Manager.Configuration.screenHeight;

			// The labels are rebuilt on every reload, so they show the world's name and author as
			// they are at that moment. The width of 288 matches the minimap.
			mapName = new Label(Program.fontSubtitle, screenDefault.world.name, 288)
			{
				Color = Color.White,
				Position = new Vector2(70, 80),
			};
			mapAuthor = new Label(Program.fontChat, "Created by " + screenDefault.world.author, 288)
			{
				Color = Color.White * 0.5F,
				Position = new Vector2(mapName.Left, mapName.Bottom + 3),
			};

			// These placeholder texts stay if the world's mode is not one of the cases below.
			mapMode = new Label(Program.fontSubtitle, "Mode");
			mapModeDescription = new Label(Program.fontChat, "Mode Description", 300);

			#region Mode text
			switch (screenDefault.world.mode)
			{
				case GameMode.Deathmatch:
					mapMode.Text = "Deathmatch";
					mapModeDescription.Text = "All players duke it out against each other in this free-for-all." +
						"\n\nThe first player to reach a set number of kills wins.";
					break;
				case GameMode.TeamDeathmatch:
					mapMode.Text = "Team Deathmatch";
					mapModeDescription.Text = "Two teams are pitched against each other in a fierce battle." +
						"\n\nThe first team to reach a set number of kills wins.";
					break;
				case GameMode.SquadDeathmatch:
					mapMode.Text = "Squad Deathmatch";
					mapModeDescription.Text = "Four teams are pitched against each other in a non-stop battle." +
						"\n\nThe first team to reach a set number of kills wins.";
					break;
				case GameMode.Domination:
					mapMode.Text = "Domination";
					mapModeDescription.Text = "Domination focuses on the capture and control of flags." +
						"\n\nPoints are awarded to the team that has more flags, over a set period of time." +
						" More points are awarded if the team has more flags than the enemy." +
						"\n\nOnce a team's score reaches a set limit, that team wins.";
					break;
				case GameMode.BaseAttack:
					mapMode.Text = "Base Attack";
					mapModeDescription.Text = "In Base Attack, the attacking forces must advance through the enemy's defenses, destroying all of the bases as they move along." +
						"\n\nOnce a set of bases is destroyed, it's time to move to the next section of the map." +
						"\n\nThe defending team has to hold those bases until the attacking team runs out of tickets, which count down each time an attacker spawns.";
					break;
				case GameMode.GunRace:
					mapMode.Text = "Gun Race";
					mapModeDescription.Text = "You are in a race to level up the fastest through a predetermined number of levels." +
						"\n\nFirst player reaching the level limit will be the winner.";
					break;
				case GameMode.CaptureTheFlag:
					mapMode.Text = "Capture The Flag";
					mapModeDescription.Text = "Each team must take the other's flag in order to score points, while securing their own flag." +
						"\n\nThe first team reaching the score limit wins.";
					break;
				case GameMode.Predator:
					mapMode.Text = "Predator";
					mapModeDescription.Text = "One lone predator against up to eight players in a standard elimination match, where no respawns are allowed." +
						"\n\nIf the predator is killed, the person who did most damage will be the new predator.";
					break;
			}
			#endregion

			//Map render
			mapRectangle = new Rectangle((int)mapAuthor.Left, (int)mapAuthor.Bottom + 20, 288, 288);
			// ReloadInterface can run more than once, so the previous target is disposed before a
			// new one the size of mapRectangle is created.
			if (mapRender != null) mapRender.Dispose();
			mapRender = new RenderTarget2D(Manager.GraphicsDevice, mapRectangle.Width, mapRectangle.Height);
			// Renders at once so the texture has content before the first draw.
			RenderToTexture();

			// The mode column starts at x 430 and lines up with the top of the map name.
			mapMode.Position = new Vector2(430, mapName.Top);
			mapModeDescription.Position = new Vector2(mapMode.Left, mapMode.Bottom + 3);
			mapModeDescription.Color = Color.White * 0.5F;

			// Keeps the button 80 pixels above the bottom edge, whatever the resolution.
			buttonMain.Position = new Vector2(70, Manager.Configuration.screenHeight - buttonMain.Height - 80);
		}

		public override void UnloadContent()
		{
			// This relies on ReloadInterface having created the target during LoadContent.
			mapRender.Dispose();
			base.UnloadContent();
		}

		/// <summary>
		/// Main update routine.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			// The minimap is redrawn every frame, not only on reload.
			RenderToTexture();
		}

		/// <summary>
		/// Handles user input.
		/// </summary>
		public override void UpdateInput(GameTime gameTime)
		{
			// Any of these keys counts as a click on the OK button.
			buttonMain.Clicked(
				Manager.Input,
				Manager.Input.Cancelled(Manager.Configuration.KEY_OPTION_CANCEL) ||
				Manager.Input.Cancelled(Manager.Configuration.KEY_OPTION_CONFIRM) ||
				Manager.Input.KeyPressed(Keys.Space, Keys.Enter)
			);
		}

		/// <summary>
		/// Draws on the screen.
		/// </summary>
		public override void DrawScreen(GameTime gameTime)
		{
			Manager.Batch.Begin();
			boxMain.Draw(Manager.Batch);
			buttonMain.Draw(Manager.Batch);
			mapName.Draw(Manager.Batch);
			mapAuthor.Draw(Manager.Batch);
			mapMode.Draw(Manager.Batch);
			mapModeDescription.Draw(Manager.Batch);

			// The rendered minimap is stretched into its rectangle and framed with a
			// half-transparent 1-pixel outline.
			Manager.Batch.Draw(mapRender, mapRectangle, Color.White);
			Polygons.DrawRectangle(Manager.Batch, mapRectangle, Color.White * 0.5F, 1);
			Manager.Batch.End();
		}

		/// <summary>
		/// factor maps world units to minimap pixels; for example, a world size of 4608 gives 288 /
		/// 4608 = 0.0625. The first batch applies factor as a matrix with point sampling to the
		/// chunks and sections. The second batch has no matrix, so it multiplies positions by
		/// factor but draws sprites at half their scale, which keeps markers readable.
		/// </summary>
		public void RenderToTexture()
		{
			//The scale factor.
			float factor = (float)mapRectangle.Width / screenDefault.world.size;

			//Change the matrix.
			Matrix matrix = Matrix.CreateScale(factor);

			// The target has to be set before the batch begins, and it is cleared to transparent
			// so that areas without chunks show the backdrop.
			Manager.GraphicsDevice.SetRenderTarget(mapRender); //Starts drawing to the RenderTarget2D instance.
			Manager.GraphicsDevice.Clear(Color.Transparent); //Clear the screen so the object renders properly.
			Manager.Batch.Begin(SpriteSortMode.Texture, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, matrix);

			//World
			WorldChunk[,] data = screenDefault.world.chunks;
			// GetUpperBound returns the last valid index, so both loops use <= to include it.
			int lx = data.GetUpperBound(0), ly = data.GetUpperBound(1);
			for (int x = data.GetLowerBound(0); x <= lx; ++x)
			{
				for (int y = data.GetLowerBound(1); y <= ly; ++y)
				{
					WorldChunk chunk = data[x, y];
					Manager.Batch.Draw(chunk.prerenderMinimap, chunk.rectangle, Color.White * 0.85F);
				}
			}

			//Inaccessable zones.
			if (screenDefault.player.team != Team.Spectator)
			{
				foreach (EntitySection section in screenDefault.world.entitySections)
				{
					if (!section.CheckAllowValue(screenDefault.player.team))
						Manager.Batch.Draw(Globals.TextureBlank, section.Rectangle, Color.OrangeRed * 0.3F);
				}
			}
			Manager.Batch.End();
			
			// This batch uses linear sampling and no transform, because the positions below are
			// already scaled.
			Manager.Batch.Begin(SpriteSortMode.Texture, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null);
			
			//Squadmates.
			foreach (var playerObject in screenDefault.network.players)
			{
				if (playerObject.Value.active)
				{
					// Spectators see every active player; everyone else sees only the players
					// whose drawOverlay is set.
					if (screenDefault.player.team == Team.Spectator || playerObject.Value.drawOverlay)
						Manager.Batch.Draw(playerObject.Value.texture, playerObject.Value.position * factor, playerObject.Value.spriteFilled, playerObject.Value.drawNameColor,
							playerObject.Value.rotation, playerObject.Value.origin, playerObject.Value.scale * 0.5F, SpriteEffects.None, 1F);
				}
			}

			//Gamemode
			if (screenDefault.screenGameMode is IScreenMinimapAble)
				(screenDefault.screenGameMode as IScreenMinimapAble).DrawMinimap(factor);

			// The local player is drawn last, so it sits on top of the other markers.
			if (screenDefault.player.active)
			{
				Manager.Batch.Draw(screenDefault.player.texture, screenDefault.player.position * factor, screenDefault.player.spriteFilled, screenDefault.player.drawNameColor,
					screenDefault.player.rotation, screenDefault.player.origin, screenDefault.player.scale * 0.5F, SpriteEffects.None, 1F);
			}
			Manager.Batch.End();

			// Drawing goes back to the back buffer; without this, the rest of the frame would
			// render into the minimap.
			Manager.GraphicsDevice.SetRenderTarget(null);
		}
	}
}
