/*
 * Draws the capture-the-flag overlay: one marker per world flag in a centered row on the HUD, on
 * the minimap, and in the world view when the flag sits near or past a view edge, plus two score
 * bars on either side of the row. ReloadInterface builds a WorldFlag for each flag, sorted by
 * name, and the four boxes. Update must run before DrawScreen each frame, because WorldFlag.Update
 * computes the positions, colors, opacity and blink state that the draw methods only read. Boxes 0
 * and 1 are dark backgrounds; boxes 2 and 3 are fill bars colored by the player's team and sized
 * by the round scores.
 */
#region Using Statements
using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;
using Telrerex.Game.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
#endregion

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerUiModeCaptureTheFlag : ScreenMultiplayerUiBase, IScreenMinimapAble
	{
		#region Properties
		public class WorldFlag
		{
			public EntityFlag flag;
			private float _flash;

			public bool visible = true;
			public bool visibleIcon = true;
			public bool visibleWorld = true;

			private Rectangle iconFlagPositionWorld = Rectangle.Empty;	// The position of the flag icon on the world
			private Rectangle iconFlagPositionHud = Rectangle.Empty;	// The position of the flag icon on hud
			private Rectangle iconFlagPositionMinimap = Rectangle.Empty;	// The position of the flag icon on minimap

			private Rectangle iconFlagSprite = Rectangle.Empty;		// The sprite of the flag icon on hud

			private Color iconFlagColor = Color.White;			// The color of the flag icon
			private Color iconFlagColorHud = Color.White;			// The color of the flag
			private Color iconFlagColorMinimap = Color.White;		// The color of the flag icon

			private Vector2 _positionWorld = Vector2.Zero;
			private Vector2 _positionHud = Vector2.Zero;
			private Vector2 _positionMinimap = Vector2.Zero;

			/// <summary>
			/// Base opacity for the HUD and minimap icons: 0.85 while the flag is carried or loose,
			/// 0.6 otherwise. _opacityWorld scales it by distance from the camera.
			/// </summary>
			private float _opacity = 1f;
			private float _opacityWorld = 1f;

			public WorldFlag(EntityFlag flag)
			{
				this.flag = flag;
				this.iconFlagPositionWorld = new Rectangle(0, 0, 32, 32);
				this.iconFlagPositionHud = new Rectangle(0, 0, 32, 32);
				this.iconFlagPositionMinimap = new Rectangle(0, 0, 32, 32);
			}

			#region Position Properties
			/// <summary>
			/// The setter shifts the point by (-21, -32) so the 32x32 icon sits above and left of
			/// it; a value of (100, 200) puts the rectangle at (79, 168).
			/// </summary>
			public Vector2 positionWorld
			{
				get { return this._positionWorld; }
				set
				{
					this._positionWorld = value;
					this._positionWorld.X -= 21;
					this._positionWorld.Y -= 32;
					this.iconFlagPositionWorld.X = (int)this._positionWorld.X;
					this.iconFlagPositionWorld.Y = (int)this._positionWorld.Y;
				}
			}
			/// <summary>
			/// Subtracting 16 centers the 32x32 icon on the given point; the minimap setter below
			/// does the same.
			/// </summary>
			public Vector2 positionHud
			{
				get { return this._positionHud; }
				set
				{
					this._positionHud = value;
					this.iconFlagPositionHud.X = (int)value.X - 16;
					this.iconFlagPositionHud.Y = (int)value.Y - 16;
				}
			}
			public Vector2 positionMinimap
			{
				get { return this._positionMinimap; }
				set
				{
					this._positionMinimap = value;
					this.iconFlagPositionMinimap.X = (int)value.X - 16;
					this.iconFlagPositionMinimap.Y = (int)value.Y - 16;
				}
			}
			#endregion

			#region Other Properties
			/// <summary>
			/// Write-only; one assignment recolors the world, HUD and minimap icons together.
			/// </summary>
			public Color color
			{
				set
				{
					this.iconFlagColor = value;
					this.iconFlagColorHud = value;
					this.iconFlagColorMinimap = value;
				}
			}
			#endregion

			#region Update Methods
			public void Update(ScreenMultiplayer screenDefault, Rectangle sprite, int index, int limit)
			{
				this.iconFlagSprite = sprite;

				// Each slot is 34 pixels wide and the row is centered; with a screen width of 800
				// and 3 flags, the first center is (800 - 68) / 2 = 366, then 400 and 434, all at
				// y 32.
				this.positionHud = new Vector2((screenDefault.camera.Screen.Width - (limit - 1) * 34) / 2f + index * 34, 32);

				// While the flag is carried or loose, _flash accumulates frame time and flips
				// visibleIcon every 0.2 seconds. Since every draw method checks visibleIcon, the
				// icon blinks everywhere.
				if (this.flag.state == EntityFlagState.Player || this.flag.state == EntityFlagState.Loose)
				{
					this._opacity = 0.85f;
					this._flash += Globals.Delta;
					if (this._flash >= 0.2f)
					{
						this.visibleIcon = !this.visibleIcon;
						this._flash = 0;
					}
				}
				else
				{
					this.visibleIcon = true;
					this._opacity = 0.6f;
				}

				// Spectators see fixed team A and B colors, while players see same-team or enemy
				// colors.
				if (screenDefault.player.team == Team.Spectator)
				{
					if (this.flag.Team == Team.TeamA) this.color = Consts.COLOR_OVERLAY_A;
					else if (this.flag.Team == Team.TeamB) this.color = Consts.COLOR_OVERLAY_B;
				}
				else if (this.flag.Team != screenDefault.player.team)
				{
					this.color = Consts.COLOR_OVERLAY_ENEMY;
				}
				else if (this.flag.Team == screenDefault.player.team)
				{
					this.color = Consts.COLOR_OVERLAY_SAME;
				}

				// dec falls linearly from 1 at the camera to 0 at 2000 units; a flag 500 units
				// away gives 0.75, so the world opacity is 0.75 * 0.85 when the flag is carried.
				float dis = Vector2.Distance(screenDefault.camera.Position, this.flag.position);
				float max = 2000;
				float dec = (max - dis) / max;

				if (!this.flag.Intersects(screenDefault.player.rectF) || !screenDefault.player.active)
				{
					if (dec > 0)
					{
						this._opacityWorld = dec * this._opacity;
						// visibleWorld turns true only when the flag is within 50 units of a view
						// edge or beyond it. The marker is then clamped 50 units inside that edge,
						// so a flag well inside the view gets no marker. The extra 32 on Y offsets
						// the -32 applied by positionWorld.
						this.visibleWorld = false;

						Vector2 pos = -screenDefault.camera.Bounds.Min + this.flag.position;
						Vector2 lim = new Vector2(50, 50);

						if (screenDefault.camera.Bounds.Min.X > flag.position.X - lim.X) {
							pos.X = 0 + lim.X;
							visibleWorld = true;
						}
						else if (screenDefault.camera.Bounds.Max.X < flag.position.X + lim.X) {
							pos.X = screenDefault.camera.Screen.Max.X / screenDefault.camera.Zoom - lim.X;
							visibleWorld = true;
						}

						if (screenDefault.camera.Bounds.Min.Y > flag.position.Y - 32 - lim.Y) {
							pos.Y = 0 + lim.Y + 32;
							visibleWorld = true;
						}
						else if (screenDefault.camera.Bounds.Max.Y < flag.position.Y - 32 + lim.Y) {
							pos.Y = screenDefault.camera.Screen.Max.Y / screenDefault.camera.Zoom - lim.Y + 32;
							visibleWorld = true;
						}
						// pos is in world units relative to the camera's top-left corner;
						// multiplying by Zoom turns it into screen pixels.
						this.positionWorld = pos * screenDefault.camera.Zoom;

						return;
					}
				}

				// This is reached when the player overlaps the flag while active, or when the flag
				// is 2000 or more units away.
				this.visibleWorld = false;
			}
			public void DrawWorld(SpriteBatch batch, Texture2D icons, float zoom)
			{
				if (!visible || !visibleIcon || !visibleWorld) return;
				
				batch.Draw(
					icons,
					iconFlagPositionWorld,
					iconFlagSprite,
					iconFlagColor * this._opacityWorld
				);
			}
			public void DrawMinimap(SpriteBatch batch, Texture2D icons, float zoom)
			{
				if (!visibleIcon) return;

				// The minimap position is recomputed on every draw from the flag's world position
				// and the zoom passed in.
				this.positionMinimap = this.flag.position * zoom;

				batch.Draw(
					icons,
					iconFlagPositionMinimap,
					iconFlagSprite,
					iconFlagColorMinimap * this._opacity
				);
			}
			public void DrawHud(SpriteBatch batch, Texture2D icons)
			{
				if (!visibleIcon) return;

				batch.Draw(
					icons,
					iconFlagPositionHud,
					iconFlagSprite,
					iconFlagColorHud * this._opacity
				);
			}
			#endregion
		}

		List<WorldFlag> flags;
		List<Box> boxes;

		Rectangle flagSprite = new Rectangle(160, 0, 32, 32);
		#endregion

		#region Constructor
		public ScreenMultiplayerUiModeCaptureTheFlag(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}
		#endregion

		public override void LoadContent()
		{
			AddVisibilityCommand("draw.screen.capturetheflag");
			ReloadInterface();
			base.LoadContent();
		}

		public override void ReloadInterface()
		{
			boxes = new List<Box>();
			flags = new List<WorldFlag>();
			foreach (EntityFlag flag in screenDefault.world.entityFlags)
			{
				flags.Add(new WorldFlag(flag));
			}
			// Sorting by name fixes each flag's index, and that index picks its HUD slot in
			// Update.
			flags.Sort(new Comparison<WorldFlag>((f1, f2) => { return f1.flag.name.CompareTo(f2.flag.name); }));

			boxes.Add(new Box(Globals.TextureBlank, 0, 0, 77, 6, Color.Black * 0.5f));
			boxes.Add(new Box(Globals.TextureBlank, 0, 0, 77, 6, Color.Black * 0.5f));

			// The backgrounds sit just outside the icon row, which is sized at 36 per flag. With a
			// width of 800 and 2 flags, the left box starts at (800 - 72) / 2 - 80 = 284 and the
			// right one at 439.
			boxes[0].Position = new Vector2((screenDefault.camera.Screen.Width - flags.Count * 36) / 2f - 80, 30);
			boxes[1].Position = new Vector2((screenDefault.camera.Screen.Width + flags.Count * 36) / 2f + 3, 30);

			// The fill bars start with zero width, 1 pixel inside their backgrounds, until
			// UpdateScores sizes them.
			boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right - 1, boxes[0].Top + 1, 0, 4, Color.White * 0.4f));
			boxes.Add(new Box(Globals.TextureBlank, boxes[1].Left + 1, boxes[1].Top + 1, 0, 4, Color.White * 0.4f));
		}

		public override void Update(GameTime gameTime)
		{
			Team team = this.screenDefault.player.team;
			switch (team)
			{
				case Team.TeamA:
					this.boxes[2].Color = Consts.COLOR_OVERLAY_SAME;
					this.boxes[3].Color = Consts.COLOR_OVERLAY_ENEMY;
					break;
				case Team.TeamB:
					this.boxes[2].Color = Consts.COLOR_OVERLAY_ENEMY;
					this.boxes[3].Color = Consts.COLOR_OVERLAY_SAME;
					break;
				default:
					this.boxes[2].Color = Consts.COLOR_OVERLAY_A;
					this.boxes[3].Color = Consts.COLOR_OVERLAY_B;
					break;
			}
			
			// Multiplying an XNA Color scales all four channels, which halves the bar's opacity.
			this.boxes[2].Color *= 0.5f;
			this.boxes[3].Color *= 0.5f;

			int n = 0;

			// The capture reference is cleared every frame before the flags are updated.
			screenDefault.player.capture = null;

			foreach (WorldFlag flag in flags)
			{
				flag.Update(this.screenDefault, this.flagSprite, n, this.flags.Count);
				n++;
			}

			// When there are no round scores, the bars keep their last widths.
			if (this.screenDefault.scoresRound.Count > 0)
			{
				this.UpdateScores();
			}
		}

		public override void DrawScreen (GameTime gameTime)
		{
			Manager.Batch.Begin();
			// World markers are drawn only while the spawn screen isn't updating or is in
			// spectator mode. HUD icons and score boxes are always drawn.
			if (!screenDefault.screenSpawn.Updating || screenDefault.screenSpawn.IsSpectatorModeOpen)
			{
				foreach (WorldFlag flag in flags)
				{
					flag.DrawWorld(Manager.Batch, screenDefault.textureIcons, screenDefault.camera.Zoom);
				}
			}
			foreach (WorldFlag flag in flags)
			{
				flag.DrawHud(Manager.Batch, screenDefault.textureIcons);
			}
			foreach (Box element in boxes)
			{
				element.Draw(Manager.Batch);
			}
			Manager.Batch.End();
		}

		public void UpdateScores()
		{
			// Bar length is score / scoreLimit * 75, which fits inside the 77-wide background with
			// 1 pixel of inset on each side. The left bar is anchored to its background's right
			// edge and the right bar to its background's left edge, so both grow outward from the
			// icon row.
			this.boxes[2].Width = (int)(this.screenDefault.scoresRound[0] / screenDefault.network.scoreLimit * 75);
			this.boxes[3].Width = (int)(this.screenDefault.scoresRound[1] / screenDefault.network.scoreLimit * 75);
			this.boxes[2].Left = this.boxes[0].Right - 1 - this.boxes[2].Width;
			this.boxes[3].Left = this.boxes[1].Left + 1;
		}

		#region IScreenMinimapAble methods
		/// <summary>
		/// Draws every flag except those blinked off. The overload below also skips flags whose
		/// rectangle lies outside worldBounds.
		/// </summary>
		public void DrawMinimap(float zoom)
		{
			foreach (WorldFlag flag in flags)
			{
				flag.DrawMinimap(Manager.Batch, screenDefault.textureIcons, zoom);
			}
		}
		public void DrawMinimap(Krypton.Common.BoundingRect worldBounds, float zoom)
		{
			foreach (WorldFlag flag in flags)
			{
				if (worldBounds.Intersects(flag.flag.Rectangle))
				{
					flag.DrawMinimap(Manager.Batch, screenDefault.textureIcons, zoom);
				}
			}
		}
		#endregion
	}
}
