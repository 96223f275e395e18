/*
 * Shows the reactor objectives of a base-attack round: a row of HUD icons at the top, markers
 * drawn in the world or clamped to the view edge, minimap icons, and two score bars on either side
 * of the row. ReloadInterface builds one WorldReactor per world reactor, sorted by name, plus four
 * boxes. Update and UpdateScores index those boxes, so ReloadInterface must have run first. Each
 * frame Update picks team colors, clears player.reactor and lets every WorldReactor recompute its
 * state, which can assign the reactor the player stands on. DrawScreen and both DrawMinimap
 * methods draw what Update stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Krypton.Common;
using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;

namespace Telrerex.Game.Screens
{
    class ScreenMultiplayerUiModeBaseAttack : ScreenMultiplayerUiBase, IScreenMinimapAble
    {
        /// <summary>
        /// One wrapper per world reactor, ordered by reactor name, which also sets the order of the
        /// HUD slots.
        /// </summary>
        List<WorldReactor> reactors;

        /// <summary>
        /// Source rectangles in the icon texture; basePlayerOwn is used when the player is on TeamB
        /// and basePlayerNotOwn otherwise.
        /// </summary>
        Rectangle basePlayerOwn = new Rectangle(192, 0, 32, 32);
        Rectangle basePlayerNotOwn = new Rectangle(192, 32, 32, 32);
	    /// <summary>
	    /// boxes[0] and boxes[1] are the left and right bar frames; boxes[2] and boxes[3] are the
	    /// fills drawn inside them.
	    /// </summary>
	    List<Box> boxes;

        public ScreenMultiplayerUiModeBaseAttack(ScreenMultiplayer screenDefault)
        {
            this.screenDefault = screenDefault;
        }

        public override void LoadContent()
        {
            AddVisibilityCommand("draw.screen.baseattack");

            ReloadInterface();
            base.LoadContent();
        }

        public override void ReloadInterface()
	    {
            boxes = new List<Box>();
            reactors = new List<WorldReactor>();

            foreach (EntityReactor current in screenDefault.world.entityReactors)
	        {
                reactors.Add(new WorldReactor(current, Globals.TextureBlank));
	        }
	
            reactors.Sort(delegate(WorldReactor b1, WorldReactor b2)
	        {
                return b1.reactor.name.CompareTo(b2.reactor.name);
	        });

		    boxes.Add(new Box(Globals.TextureBlank, 0, 0, 77, 6, Color.Black * 0.5f));
            boxes.Add(new Box(Globals.TextureBlank, 0, 0, 77, 6, Color.Black * 0.5f));

            // The frames sit on either side of a strip reactors.Count × 36 wide, centered on
            // screen. With a 1280-pixel screen and 4 reactors, box 0 spans 488 to 565 and box 1
            // starts at 715, each 3 pixels from the strip.
            boxes[0].Position = new Vector2((screenDefault.camera.Screen.Width - (reactors.Count * 36)) / 2 - 80, 30);
            boxes[1].Position = new Vector2((screenDefault.camera.Screen.Width + (reactors.Count * 36)) / 2 + 3, 30);

            // Fills start at zero width inside a 1-pixel border. Box 2 is anchored at box 0's
            // inner right edge, and box 3 grows rightward from box 1's inner left edge.
            boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right -  1, boxes[0].Top + 1, 0, 4, Color.White * 0.4f));
		    boxes.Add(new Box(Globals.TextureBlank, boxes[1].Left + 1, boxes[1].Top + 1, 0, 4, Color.White * 0.4f));
        }

        public override void Update(GameTime gameTime)
        {
            switch (screenDefault.player.team)
            {
                case Team.TeamA:
                    boxes[2].Color = Consts.COLOR_OVERLAY_SAME;
                    boxes[3].Color = Consts.COLOR_OVERLAY_ENEMY;
                    break;
                case Team.TeamB:
                    boxes[2].Color = Consts.COLOR_OVERLAY_ENEMY;
                    boxes[3].Color = Consts.COLOR_OVERLAY_SAME;
                    break;
                default:
                    boxes[2].Color = Consts.COLOR_OVERLAY_A;
                    boxes[3].Color = Consts.COLOR_OVERLAY_B;
                    break;
            }

            // The colors are reassigned above every frame, so halving the alpha here does not
            // compound.
            boxes[2].Color *= 0.5f;
            boxes[3].Color *= 0.5f;

            int i = 0;
            // Cleared every frame so it names a reactor only while the player stands in one.
            // WorldReactor.Update sets it, and when reactors overlap the last one in name order
            // wins.
            screenDefault.player.reactor = null;

            foreach (WorldReactor current in reactors)
            {
                // The last argument is true when no section barred to the player's team overlaps
                // the reactor.
                current.Update(screenDefault, screenDefault.player.team == Team.TeamB ? this.basePlayerOwn : this.basePlayerNotOwn, i, reactors.Count, !CheckOutBounds(current.reactor));
                i++;
            }

            // The bars keep their last width until round scores exist.
            if (screenDefault.scoresRound.Count > 0)
                UpdateScores();
	    }

        public override void DrawScreen(GameTime gameTime)
        {
            Manager.Batch.Begin();
            // This unbraced if covers only the world-marker loop. Markers are hidden while the
            // spawn screen updates unless spectator mode is open; HUD icons and bars always draw.
            if (!screenDefault.screenSpawn.Updating || screenDefault.screenSpawn.IsSpectatorModeOpen)
            foreach (WorldReactor current in reactors)
            {
                current.DrawWorld(Manager.Batch, screenDefault.textureIcons, screenDefault.camera.Zoom);
            }

            foreach (WorldReactor current in reactors)
            {
                current.DrawHud(Manager.Batch, screenDefault.textureIcons);
            }

            foreach (Box current in boxes)
            {
                current.Draw(Manager.Batch);
            }

            Manager.Batch.End();
        }

	    // check outbounds
	    public bool CheckOutBounds(EntityReactor reactor)
	    {
		    // Returns true as soon as a section in the reactor's chunks that does not allow the
		    // player's team intersects the reactor's rectangle. Sections that allow the team are
		    // skipped, and no sections yields false.
		    foreach (EntitySection current in screenDefault.world.ReturnChunkSections(reactor.chunks))
		    {
			    if (current.CheckAllowValue(screenDefault.player.team))
				    continue;

			    if (reactor.Rectangle.Intersects(current.rect))
				    return true;
	    	}

		    return false;
	    }

	    public void UpdateScores()
	    {
            // Box 2 shows round score 0 relative to network.scoreLimit, and box 3 shows score 1
            // relative to the reactor count, each scaled to 75 pixels. For example, 2 of 4
            // reactors gives 37.5, cast to 37. Max(1, …) avoids dividing by zero when there are no
            // reactors.
            boxes[2].Width = (int)((screenDefault.scoresRound[0] / screenDefault.network.scoreLimit) * 75);
            boxes[3].Width = (int)(((float)screenDefault.scoresRound[1] / (float)Math.Max(1, screenDefault.world.entityReactors.Count)) * 75);

	 	    // Moving Left after setting Width keeps box 2's right edge fixed, so the fill grows
	 	    // leftward.
	 	    boxes[2].Left = boxes[0].Right - 1 - boxes[2].Width;
		    boxes[3].Left = boxes[1].Left + 1;	
	    }

        public void DrawMinimap(float zoom)
        {
            foreach (WorldReactor current in reactors)
            {
                current.DrawMinimap(Manager.Batch, screenDefault.textureIcons, zoom);
            }
        }

        /// <summary>
        /// Same as the overload above, but skips reactors whose rectangle lies outside worldBounds.
        /// </summary>
        public void DrawMinimap(BoundingRect worldBounds, float zoom)
        {
            foreach (WorldReactor current in reactors)
            {
                if (worldBounds.Intersects(current.reactor.Rectangle))
                    current.DrawMinimap(Manager.Batch, screenDefault.textureIcons, zoom);
            }
        }

        // world reactor
        public class WorldReactor
	    {
		    public EntityReactor reactor;
	
		    public Box boxBackground;
		    public Box boxProgress;

            public Label labelLetter;

            /// <summary>
            /// visible gates the world marker, visibleIcon blinks or hides the flag icon, and
            /// visibleWorld is false while the reactor is out of bounds for the player's team.
            /// </summary>
            public bool visible = true;
            public bool visibleIcon = true;
            public bool visibleWorld = true;
            /// <summary>
            /// Seconds since the flag icon last toggled while the reactor is arming or armed.
            /// </summary>
            float _flash;

            Rectangle iconFlagPositionWorld = Rectangle.Empty;
            Rectangle iconFlagPositionHud = Rectangle.Empty;
            Rectangle iconFlagPositionMinimap = Rectangle.Empty;
            Rectangle iconFlagSprite = Rectangle.Empty;

            Vector2 labelHud = Vector2.Zero;
            Vector2 labelMinimap = Vector2.Zero;

            Color boxBackgroundColor = Color.Black;
            Color boxProgressColor = Color.White;
            Color labelLetterColor = Color.White;
            Color iconFlagColor = Color.White;
            Color circleColor = Color.White;

	        public WorldReactor(EntityReactor reactor, Texture2D texture)
	        {
                this.reactor = reactor;
                this.boxBackground = new Box(texture, 0, 0, 72, 6, Color.Black * 0.5f);
                this.boxProgress = new Box(texture, 0, 0, 70, 4, Color.White * 0.8f);
                this.labelLetter = new Label(Program.fontChat, reactor.Letter) { Color = Color.White };
                this.iconFlagPositionWorld = new Rectangle(0, 0, 32, 32);
                this.iconFlagPositionHud = new Rectangle(0, 0, 32, 32);
                this.iconFlagPositionMinimap = new Rectangle(0, 0, 32, 32);
	        }

            Vector2 _positionWorld = Vector2.Zero;
            /// <summary>
            /// Lays out the world marker around the point: a 72-pixel progress frame centered on X
            /// and 22 below it, the letter centered 31 above the frame, and the flag icon 39 above
            /// the frame.
            /// </summary>
            public Vector2 positionWorld
            {
                get { return _positionWorld; }
                set
                {
                    this._positionWorld = value;
                    boxBackground.Position = new Vector2(this._positionWorld.X - 36, this._positionWorld.Y + 22);

                    boxProgress.Left = boxBackground.Left + 1;
                    boxProgress.Top = boxBackground.Top + 1;

                    labelLetter.Left = boxBackground.Left + 36 - (int)(labelLetter.Width / 2);
			        labelLetter.Top = boxBackground.Top - 31;

                    iconFlagPositionWorld.X = (int)boxBackground.Left + 20;
                    iconFlagPositionWorld.Y = (int)boxBackground.Top - 39;
                }
            }

            Vector2 _positionHud = Vector2.Zero;
            /// <summary>
            /// Centers the 32×32 HUD icon and the letter on the given point by offsetting the icon
            /// 16 left and 15 up.
            /// </summary>
            public Vector2 positionHud
            {
                get { return _positionHud; }
                set
                {
                    this._positionHud = value;
                    this.iconFlagPositionHud.X = (int)value.X - 16;
                    this.iconFlagPositionHud.Y = (int)value.Y - 15;
                    this.labelHud.X = value.X - (int)(labelLetter.Width / 2);
                    this.labelHud.Y = value.Y - (int)(labelLetter.Height / 2);
                }
            }

            Vector2 _positionCircle = Vector2.Zero;

            Vector2 _positionMinimap = Vector2.Zero;
            /// <summary>
            /// Same centering as positionHud, for the minimap icon and letter.
            /// </summary>
            public Vector2 positionMinimap
            {
                get { return _positionMinimap; }
                set
                {
                    this._positionMinimap = value;
                    this.iconFlagPositionMinimap.X = (int)value.X - 16;
                    this.iconFlagPositionMinimap.Y = (int)value.Y - 15;
                    this.labelMinimap.X = value.X - (int)(labelLetter.Width / 2);
                    this.labelMinimap.Y = value.Y - (int)(labelLetter.Height / 2);
                }
            }

            public Color color
            {
                set 
                {
                    boxProgressColor = value;
                    labelLetterColor = value;
                    circleColor = Color.White;
                }
            }

            float _opacityWorld = 1;
            float _opacityHud = 1;

            /// <summary>
            /// Opacity scales each part's alpha from its base color. The circle gets White × (value
            /// − 0.8), so at full opacity its factor is 0.2, and it fades out as opacity falls
            /// toward 0.8.
            /// </summary>
            public float opacity
            {
                get { return _opacityWorld; }
                set
                {
                    _opacityWorld = value;

                    boxBackground.Color = boxBackgroundColor * (0.4f * value);
                    boxProgress.Color = boxProgressColor * (0.6f * value);
                    labelLetter.Color = labelLetterColor * (0.9f * value);
                    iconFlagColor = labelLetterColor * (0.9f * value);
                    circleColor = Color.White * (value - 0.8f);
                }
            }

            public void Update(ScreenMultiplayer screenDefault, Rectangle sprite, int index, int limit, bool bounds)
            {
                // The fill is at most 70 pixels inside the 72-pixel frame; 50% activity gives 35
                // pixels.
                boxProgress.Width = ((reactor.activityPercentage * 70) / 100);
                this.iconFlagSprite = sprite;
                
                // update hud
                BoundingRect rect = screenDefault.camera.Screen;
                // HUD slots are 34 pixels apart and centered. With a 1280-pixel screen and 4
                // reactors, x is 589, 623, 657 and 691, at y 32.
                this.positionHud = new Vector2((rect.Width - ((limit - 1) * 34 )) / 2 + (index * 34), 32);

                switch (reactor.state)
                {
                    case EntityReactorState.Arming:
                    case EntityReactorState.Armed:
                        // Arming or Armed makes the icon blink, toggling every 0.2 seconds of
                        // accumulated delta.
                        _flash += Globals.Delta;
                        if (_flash >= 0.2f)
                        {
                            this.visibleIcon = !this.visibleIcon;
                            _flash = 0;
                        }
                        break;
                    // A blown reactor dims its letter, hides its icon and marker, and returns
                    // before the player check, so it never becomes player.reactor.
                    case EntityReactorState.Blown:
                        this._opacityHud = 1;
		                this.labelLetterColor = Consts.COLOR_OVERLAY_DEFAULT * 0.2f;
                        this.visibleIcon = false;
                        this.visible = false;
                        return;
                    default:
                        this.visibleIcon = true;
                        break;
                }

                // A reactor out of bounds for the player's team loses its world marker and fades
                // to 0.2 on the HUD.
                if (!bounds)
                {
                    this.visibleWorld = false;
                    this._opacityHud = 0.2f;
                }
                else
                {
                    this.visibleWorld = true;
                    this._opacityHud = 1;
                }

                // Team colors for the fill and the letter; for any other team the previous color
                // is kept.
                if (screenDefault.player.team == Team.Spectator)
                    this.boxProgressColor = Consts.COLOR_OVERLAY_DEFAULT;
                
                if (screenDefault.player.team == Team.TeamA)
                    this.boxProgressColor = Consts.COLOR_OVERLAY_ENEMY;
                    
                if (screenDefault.player.team == Team.TeamB)
                    this.boxProgressColor = Consts.COLOR_OVERLAY_SAME;

                this.labelLetterColor = this.boxProgressColor;

                float distance = Vector2.Distance(screenDefault.camera.Position, reactor.position);
                float max = 2000;
                // Marker opacity fades with camera distance over 2000 units: 500 away gives 0.75,
                // and 2000 or more hides the marker.
                float opacity = (max - distance) / max;

                // When an active player stands on the reactor, it becomes player.reactor and the
                // fill shows only while defusing or armed. The marker is pinned at full opacity at
                // the horizontal screen center, 75 pixels above the vertical center.
                if (reactor.Intersects(screenDefault.player.rectF) && screenDefault.player.active)  
                {
                    screenDefault.player.reactor = reactor;
                    this.boxBackground.Visible = (reactor.state == EntityReactorState.Defusing) || (reactor.state == EntityReactorState.Armed);
                    this.boxProgress.Visible = this.boxBackground.Visible;
                    this.visible = true;
                    this.opacity = 1;

                    this.positionWorld = new Vector2(screenDefault.camera.Screen.Width, screenDefault.camera.Screen.Height - 150) / 2;
                    
                    // The circle follows the reactor's screen position: world position minus the
                    // camera's top-left corner, times zoom.
                    this._positionCircle = (-screenDefault.camera.Bounds.Min + reactor.Position) * screenDefault.camera.Zoom;
                }
                else
                {
                    if (opacity > 0)
                    {
                        this.boxBackground.Visible = false;
                        this.boxProgress.Visible = false;
                        this.visible = true;
                        this.opacity = opacity;
                        
                        // The marker sits 32 units above the reactor, in coordinates relative to
                        // the view. If the reactor is within 50 units of a view edge or beyond it,
                        // that axis is clamped 50 units inside the edge. The result is then scaled
                        // by zoom.
                        Vector2 pos = -screenDefault.camera.Bounds.Min + (reactor.position - new Vector2(0, 32));
                        Vector2 border = new Vector2(50, 50);
                        if (screenDefault.camera.Bounds.Min.X > reactor.position.X - border.X) pos.X = 0 + border.X; else
                        if (screenDefault.camera.Bounds.Max.X < reactor.position.X + border.X) pos.X = (screenDefault.camera.Screen.Max.X / screenDefault.camera.Zoom) - border.X;

                        if (screenDefault.camera.Bounds.Min.Y > (reactor.position.Y - border.Y) - 32) pos.Y = 0 + border.Y; else
                        if (screenDefault.camera.Bounds.Max.Y < reactor.position.Y + border.Y - 32) pos.Y = (screenDefault.camera.Screen.Max.Y / screenDefault.camera.Zoom) - border.Y;

                        this.positionWorld = pos * screenDefault.camera.Zoom;
                        this._positionCircle = (-screenDefault.camera.Bounds.Min + reactor.Position) * screenDefault.camera.Zoom;
                    }
                    else this.visible = false;
                }
            }

            public void DrawWorld(SpriteBatch batch, Texture2D icons, float zoom)
            {
                // Nothing is drawn in the world for hidden or out-of-bounds reactors; the progress
                // boxes also follow their own Visible flags.
                if (!this.visible || !this.visibleWorld) return;

                Polygons.DrawCircle(batch, this._positionCircle, this.reactor.Radius * zoom, this.circleColor, 2, 32);

                if (this.visibleIcon)
                    batch.Draw(icons, this.iconFlagPositionWorld, this.iconFlagSprite, this.iconFlagColor);

                this.boxBackground.Draw(batch, Polygons.textureBlank);
                this.boxProgress.Draw(batch, Polygons.textureBlank);
                this.labelLetter.Draw(batch);
            }

            public void DrawMinimap(SpriteBatch batch, Texture2D icons, float zoom)
            {
                // Blown reactors are left off the minimap. The minimap position is recomputed from
                // the reactor and the given zoom at each draw.
                if (reactor.state == EntityReactorState.Blown) return;

                this.positionMinimap = reactor.position * zoom;
                if (this.visibleIcon)
                    batch.Draw(icons, this.iconFlagPositionMinimap, this.iconFlagSprite, this.labelLetterColor);

                this.labelLetter.Draw(batch, this.labelMinimap, this.labelLetterColor);
            }

            public void DrawHud(SpriteBatch batch, Texture2D icons)
            {
                // HUD icons draw even when the world marker is hidden, faded by _opacityHud.
                if (this.visibleIcon)
                    batch.Draw(icons, this.iconFlagPositionHud, this.iconFlagSprite, this.labelLetterColor * this._opacityHud);
                
                this.labelLetter.Draw(batch, this.labelHud, this.labelLetterColor * this._opacityHud);
            }
        }
    }
}
