/*
 * Draws the HUD and world overlay for capture points in domination mode, and feeds the minimap.
 * ReloadInterface builds one WorldCapture per entity capture in the world, sorted by letter. It
 * also builds four boxes: two dark backgrounds on either side of the HUD icon row, and two score
 * bars inside them. Each Update colors the score bars by the player's team and clears the player's
 * current capture. It then lets each WorldCapture recompute its colors, blinking, opacity and
 * positions, and the capture the player stands in sets the current capture again. DrawScreen draws
 * world overlays, the HUD row and the boxes in one batch, and the minimap host calls either
 * DrawMinimap overload.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Krypton.Common;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;

namespace Telrerex.Game.Screens
{
    internal class ScreenMultiplayerUiModeDomination : ScreenMultiplayerUiBase, IScreenMinimapAble
    {
        private List<WorldCapture> captures;
        private List<Box> boxes;
        /// <summary>
        /// Source rectangles in the icons texture. The first is used for captures whose Team
        /// matches the player's team, the second for all others.
        /// </summary>
        private Rectangle capturePlayerOwn = new Rectangle(192, 0, 32, 32);
        private Rectangle capturePlayerNotOwn = new Rectangle(192, 32, 32, 32);

        public int lastBeeped;
        
        /// <summary>
        /// Draw state for one capture point, shown in three places: near the capture in the view
        /// (or clamped to the view edge), in the HUD row at the top, and on the minimap.
        /// </summary>
        public class WorldCapture
        {
            /// <summary>
            /// visible is set by distance in Update, visibleIcon blinks while the capture changes
            /// hands, and visibleWorld is false when CheckOutBounds reports the capture.
            /// </summary>
            public bool visible = true;
            public bool visibleIcon = true;
            public bool visibleWorld = true;
            public EntityCapture capture;
            public Box boxBackground;
            public Box boxProgress;
            public Label labelLetter;

            /// <summary>
            /// Destination rectangles kept in step with the position setters below and drawn as
            /// they are.
            /// </summary>
            private Rectangle iconFlagPositionWorld = Rectangle.Empty;
            private Rectangle iconFlagPositionHud = Rectangle.Empty;
            private Rectangle iconFlagPositionMinimap = Rectangle.Empty;
            private Rectangle iconFlagSprite = Rectangle.Empty;
            private Vector2 labelHud = Vector2.Zero;
            private Vector2 labelMinimap = Vector2.Zero;
            private Color boxBackgroundColor = Color.Black;
            private Color boxProgressColor = Color.White;
            private Color labelLetterColor = Color.White;
            private Color iconFlagColor = Color.White;
            private Color circleColor = Color.White;
            private Vector2 _positionWorld = Vector2.Zero; // backer
            private Vector2 _positionHud = Vector2.Zero; // backer
            private Vector2 _positionCircle = Vector2.Zero; // backer
            private Vector2 _positionMinimap = Vector2.Zero; // backer
            private float _opacityWorld = 1; // backer
            private float _opacityHud = 1; // backer
            /// <summary>
            /// Time gathered toward the next blink toggle.
            /// </summary>
            private float _flash;

            public WorldCapture(EntityCapture capture, Texture2D texture)
            {
                this.capture = capture;
                // The background is 72x6 and the progress bar 70x4, so the bar sits inside with a
                // one-pixel margin. Its width is set from the capture percentage in Update.
                boxBackground = new Box(texture, 0, 0, 72, 6, Color.Black * 0.5f);
                boxProgress = new Box(texture, 0, 0, 70, 4, Color.White * 0.8f);
                labelLetter = new Label(Program.fontChat, capture.Letter) { Color = Color.White };
                iconFlagPositionWorld = new Rectangle(0, 0, 32, 32);
                iconFlagPositionHud = new Rectangle(0, 0, 32, 32);
                iconFlagPositionMinimap = new Rectangle(0, 0, 32, 32);
            }

            /// <summary>
            /// Setting the anchor lays out the overlay around it. The background is centered
            /// horizontally 22 below the anchor, and the letter is centered 31 above the
            /// background. The 32-pixel flag sits 39 above the background at Left + 20, which
            /// centers it on the anchor since 20 + 16 = 36.
            /// </summary>
            public Vector2 positionWorld
            {
                get { return _positionWorld; }
                set
                {
                    _positionWorld = value;
                    boxBackground.Position = new Vector2(value.X - 36, value.Y + 22);
                    boxProgress.Left = boxBackground.Left + 1;
                    boxProgress.Top = boxBackground.Top + 1;
                    labelLetter.Left = boxBackground.Left + 36 - (int)(labelLetter.Width / 2f);
                    labelLetter.Top = boxBackground.Top - 31;
                    iconFlagPositionWorld.X = (int)boxBackground.Left + 20;
                    iconFlagPositionWorld.Y = (int)boxBackground.Top - 39;
                }
            }
            /// <summary>
            /// The HUD anchor is the icon center: the 32x32 icon is offset by 16 and 15, and the
            /// letter is centered on the same point.
            /// </summary>
            public Vector2 positionHud
            {
                get { return _positionHud; }
                set
                {
                    _positionHud = value;
                    iconFlagPositionHud.X = (int)value.X - 16;
                    iconFlagPositionHud.Y = (int)value.Y - 15;
                    labelHud.X = value.X - (int)(labelLetter.Width / 2f);
                    labelHud.Y = value.Y - (int)(labelLetter.Height / 2f);
                }
            }
            /// <summary>
            /// Same layout as the HUD anchor, in minimap coordinates.
            /// </summary>
            public Vector2 positionMinimap
            {
                get { return _positionMinimap; }
                set
                {
                    _positionMinimap = value;
                    iconFlagPositionMinimap.X = (int)value.X - 16;
                    iconFlagPositionMinimap.Y = (int)value.Y - 15;
                    labelMinimap.X = value.X - (int)(labelLetter.Width / 2f);
                    labelMinimap.Y = value.Y - (int)(labelLetter.Height / 2f);
                }
            }
            /// <summary>
            /// Write-only. It stores the tint that the opacity setter later scales.
            /// </summary>
            public Color color
            {
                set
                {
                    boxProgressColor = value;
                    labelLetterColor = value;
                    circleColor = Color.White;
                }
            }
            /// <summary>
            /// Scales every overlay color by the given opacity. The circle shows only above 0.8: at
            /// 1 it is white at 0.2, and at 0.8 or below its factor is zero or negative.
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
                // Progress bar width in pixels, from 0 to 70; 50 percent gives 35.
                boxProgress.Width = capture.percentage * 70 / 100;
                iconFlagSprite = sprite;
                // Spreads the icons 34 pixels apart, centered on the screen. With a 1280-wide view
                // and 3 captures, the centers are at 606, 640 and 674, at y 32.
                positionHud = new Vector2((screenDefault.camera.Screen.Width - ((limit - 1) * 34)) / 2f + (index * 34), 32);

                // While the capture is capturing or neutralizing, the icon toggles each time
                // CAPTURE_FLASH_LIMIT of delta builds up. In any other state it stays shown.
                if (capture.state == EntityCaptureState.Capturing || capture.state == EntityCaptureState.Neutralizing)
                {
                    _flash += Globals.Delta;
                    if (_flash >= Consts.CAPTURE_FLASH_LIMIT)
                    {
                        visibleIcon = (!visibleIcon);
                        _flash = 0;
                    }
                }
                else
                {
                    visibleIcon = true;
                }

                // bounds is false when CheckOutBounds found a disallowed section over the capture.
                // The world overlay is then hidden and the HUD entry dimmed to 0.2.
                if (!bounds)
                {
                    visibleWorld = false;
                    _opacityHud = 0.2f;
                }
                else
                {
                    visibleWorld = true;
                    _opacityHud = 1;
                }

                // Spectators see the TeamA and TeamB colors. Players see the same-team color only
                // when currentTeam equals their team, and the enemy color otherwise.
                if (screenDefault.player.team == Team.Spectator)
                {
                    if (capture.currentTeam == Team.TeamA)
                        boxProgressColor = Consts.COLOR_OVERLAY_A;
                    else if (capture.currentTeam == Team.TeamB)
                        boxProgressColor = Consts.COLOR_OVERLAY_B;
                }
                else
                {
                    if (capture.currentTeam != screenDefault.player.team)
                        boxProgressColor = Consts.COLOR_OVERLAY_ENEMY;
                    else if (capture.currentTeam == screenDefault.player.team)
                        boxProgressColor = Consts.COLOR_OVERLAY_SAME;
                }

                // The letter uses the default color when capture.Team is Everyone. Otherwise a
                // player's letter copies the progress color, and a spectator's follows
                // currentTeam.
                if (capture.Team == Team.Everyone)
                {
                    labelLetterColor = Consts.COLOR_OVERLAY_DEFAULT;
                }
                else if (screenDefault.player.team != Team.Spectator)
                {
                    if (capture.Team != screenDefault.player.team)
                        labelLetterColor = boxProgressColor;
                    else if (capture.Team == screenDefault.player.team)
                        labelLetterColor = boxProgressColor;
                }
                else if (screenDefault.player.team == Team.Spectator)
                {
                    if (capture.currentTeam == Team.TeamA)
                        labelLetterColor = Consts.COLOR_OVERLAY_A;
                    else if (capture.currentTeam == Team.TeamB)
                        labelLetterColor = Consts.COLOR_OVERLAY_B;
                }

                // Fade factor from camera distance. If the show distance were 1000 and the
                // distance 250, the opacity would be 0.75. At or beyond the show distance it is
                // zero or negative, and the capture is hidden.
                float dist = Vector2.Distance(screenDefault.camera.Position, capture.position);
                float max = Consts.CAPTURE_SHOW_DISTANCE;
                float opacity = (max - dist) / max;

                // Standing in the capture area while active takes priority over distance. The
                // player's capture is set, the progress bars show at full opacity, and the overlay
                // is pinned 75 pixels above screen center.
                if (capture.Intersects(screenDefault.player.rectF) && screenDefault.player.active)
                {
                    screenDefault.player.capture = capture;
                    boxBackground.Visible = true;
                    boxProgress.Visible = true;
                    visible = true;
                    this.opacity = 1;
                    positionWorld = new Vector2(screenDefault.camera.Screen.Width, screenDefault.camera.Screen.Height - 150) / 2f;
                    // The circle tracks the capture's real screen position: the camera's top-left
                    // bound is subtracted and the result multiplied by zoom.
                    _positionCircle = (-screenDefault.camera.Bounds.Min + capture.Position) * screenDefault.camera.Zoom;
                }
                else if (opacity > 0)
                {
                    boxBackground.Visible = false;
                    boxProgress.Visible = false;
                    visible = true;
                    this.opacity = opacity;

                    // Position relative to the camera in world units, before zoom.
                    Vector2 position = -screenDefault.camera.Bounds.Min + capture.position;
                    Vector2 border = new Vector2(50, 50);

                    // Captures within 50 world units of a view edge, or beyond it, are clamped to
                    // 50 units inside that edge, so off-screen captures stay as icons along the
                    // border.
                    if (screenDefault.camera.Bounds.Min.X > capture.position.X - border.X)
                        position.X = 0 + border.X;
                    else if (screenDefault.camera.Bounds.Max.X < capture.position.X + border.X)
                        position.X = screenDefault.camera.Screen.Max.X / screenDefault.camera.Zoom - border.X;
                    if (screenDefault.camera.Bounds.Min.Y > capture.position.Y - border.Y)
                        position.Y = 0 + border.Y;
                    else if (screenDefault.camera.Bounds.Max.Y < capture.position.Y + border.Y)
                        position.Y = screenDefault.camera.Screen.Max.Y / screenDefault.camera.Zoom - border.Y;

                    positionWorld = position * screenDefault.camera.Zoom;
                    _positionCircle = (-screenDefault.camera.Bounds.Min + capture.Position) * screenDefault.camera.Zoom;
                }
                else
                {
                    // Too far away, so no world overlay is drawn for this capture. Its HUD entry
                    // is still drawn.
                    visible = false;
                }
            }

            public void DrawWorld(SpriteBatch batch, Texture2D icons, float zoom)
            {
                // Only the world overlay checks these flags; the HUD and minimap draws do not.
                if (!visible || !visibleWorld) return;

                Polygons.DrawCircle(batch, _positionCircle, capture.Radius * zoom, circleColor, 2, 32);
                if (visibleIcon) batch.Draw(icons, iconFlagPositionWorld, iconFlagSprite, iconFlagColor);

                boxBackground.Draw(batch, Polygons.textureBlank);
                boxProgress.Draw(batch, Polygons.textureBlank);
                labelLetter.Draw(batch);
            }

            public void DrawMinimap(SpriteBatch batch, Texture2D icons, float zoom)
            {
                // The minimap position is the world position times the minimap zoom, with no
                // camera offset, recomputed on each draw.
                positionMinimap = capture.position * zoom;

                if (visibleIcon) batch.Draw(icons, iconFlagPositionMinimap, iconFlagSprite, labelLetterColor);
                labelLetter.Draw(batch, labelMinimap, labelLetterColor);
            }

            public void DrawHud(SpriteBatch batch, Texture2D icons)
            {
                // HUD icons use the letter color scaled by the bounds-based HUD opacity, not by
                // the distance opacity.
                if (visibleIcon) batch.Draw(icons, iconFlagPositionHud, iconFlagSprite, labelLetterColor * _opacityHud);
                labelLetter.Draw(batch, labelHud, labelLetterColor * _opacityHud);
            }
        }

        public ScreenMultiplayerUiModeDomination(ScreenMultiplayer screenDefault)
        {
            this.screenDefault = screenDefault;
        }

        public override void LoadContent()
        {
            AddVisibilityCommand("draw.screen.domination");

            ReloadInterface();
            base.LoadContent();
        }

        /// <summary>
        /// Rebuilds all capture overlays and boxes from the world's current capture list, so any
        /// blink state resets. Update indexes boxes 0 to 3, so this must run before it.
        /// </summary>
        public override void ReloadInterface()
        {
            boxes = new List<Box>();
            captures = new List<WorldCapture>();

            foreach (EntityCapture ecapture in screenDefault.world.entityCaptures)
            {
                captures.Add(new WorldCapture(ecapture, Globals.TextureBlank));
            }

            // Sorted by letter text with string.CompareTo, which fixes each capture's slot in the
            // HUD row.
            captures.Sort((WorldCapture c1, WorldCapture c2) =>
            {
                return c1.labelLetter.Text.CompareTo(c2.labelLetter.Text);
            });

            boxes.Add(new Box(Globals.TextureBlank, 0, 0, 77, 6, Color.Black * 0.5f));
            boxes.Add(new Box(Globals.TextureBlank, 0, 0, 77, 6, Color.Black * 0.5f));

            // The two 77-pixel backgrounds flank the HUD row. With a 1280-wide view and 3
            // captures, the left one starts at 506 and the right one at 697, leaving the icons
            // (590 to 690) between them.
            boxes[0].Position = new Vector2((screenDefault.camera.Screen.Width - (captures.Count * 36)) / 2f - (35 + 45), 30);
            boxes[1].Position = new Vector2((screenDefault.camera.Screen.Width + (captures.Count * 36)) / 2f + 3, 30);

            // Score bars start empty, one pixel inside the inner edge of each background. The left
            // one grows leftward and the right one rightward.
            boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right - 1, boxes[0].Top + 1, 0, 4, Color.White * 0.4f));
            boxes.Add(new Box(Globals.TextureBlank, boxes[1].Left + 1, boxes[1].Top + 1, 0, 4, Color.White * 0.4f));
        }

        public override void Update(GameTime gameTime)
        {
            // For a TeamA player their own color is on the left bar, and for a TeamB player on the
            // right bar. Everyone else sees the plain team colors.
            switch (screenDefault.player.team)
            {
                case Telrerex.Engine.Team.TeamA:
                    boxes[2].Color = Consts.COLOR_OVERLAY_SAME;
                    boxes[3].Color = Consts.COLOR_OVERLAY_ENEMY;
                    break;
                case Telrerex.Engine.Team.TeamB:
                    boxes[2].Color = Consts.COLOR_OVERLAY_ENEMY;
                    boxes[3].Color = Consts.COLOR_OVERLAY_SAME;
                    break;
                default:
                    boxes[2].Color = Consts.COLOR_OVERLAY_A;
                    boxes[3].Color = Consts.COLOR_OVERLAY_B;
                    break;
            }
            // The color was just reassigned above, so halving it here does not compound from frame
            // to frame.
            boxes[2].Color *= 0.5f;
            boxes[3].Color *= 0.5f;

            int i = 0;
            // Cleared before the loop so that only a capture the player currently stands in sets
            // it again inside WorldCapture.Update. If several overlap, the last in letter order
            // wins.
            screenDefault.player.capture = null;
            foreach (WorldCapture worldCapture in captures)
            {
                // Index and count place the HUD icon, and the bounds flag is the inverse of
                // CheckOutBounds.
                worldCapture.Update(screenDefault, 
                                   (screenDefault.player.team == worldCapture.capture.Team) ? 
                                                    capturePlayerOwn : capturePlayerNotOwn, 
                                                    i, captures.Count, (!CheckOutBounds(worldCapture.capture)));
                i++;
            }

            // Scores at index 0 and 1 are read only once the round score list has entries.
            if (screenDefault.scoresRound.Count > 0) { UpdateScores(); }
        }

        public override void DrawScreen(GameTime gameTime)
        {
            Manager.Batch.Begin();

            // World overlays are skipped while the spawn screen is updating, unless it is in
            // spectator mode. The HUD row and boxes are always drawn.
            if (!screenDefault.screenSpawn.Updating || screenDefault.screenSpawn.IsSpectatorModeOpen)
            {
                foreach (WorldCapture worldCapture in captures)
                {
                    worldCapture.DrawWorld(Manager.Batch, screenDefault.textureIcons, screenDefault.camera.Zoom);
                }
            }
            
            foreach (WorldCapture worldCapture in captures)
            {
                worldCapture.DrawHud(Manager.Batch, screenDefault.textureIcons);
            }

            foreach (Box b in boxes)
            {
                b.Draw(Manager.Batch);
            }

            Manager.Batch.End();
        }

        /// <summary>
        /// Returns true when any section in the capture's chunks both refuses the player's team and
        /// overlaps the capture rectangle. Returns false when there are no sections.
        /// </summary>
        public bool CheckOutBounds(EntityCapture capture)
        {
            foreach (EntitySection es in screenDefault.world.ReturnChunkSections(capture.chunks))
            {
                if (!es.CheckAllowValue(screenDefault.player.team) && (capture.Rectangle.Intersects(es.rect)))
                    return true;
            }
            return false;
        }

        public void UpdateScores()
        {
            // Each bar is 75 pixels times score over the limit, which fills the 77-pixel
            // background less its one-pixel margins at the limit. The left bar's Left is moved so
            // its right end stays fixed at the inner edge.
            boxes[2].Width = (int)((screenDefault.scoresRound[0] / screenDefault.network.scoreLimit) * 75);
            boxes[3].Width = (int)((screenDefault.scoresRound[1] / screenDefault.network.scoreLimit) * 75);
            boxes[2].Left = boxes[0].Right - 1 - boxes[2].Width;
            boxes[3].Left = boxes[1].Left + 1;
        }

        /// <summary>
        /// Draws every capture on the minimap, whatever its visibility flags.
        /// </summary>
        public void DrawMinimap(float zoom)
        {
            foreach (WorldCapture worldCapture in captures)
            {
                worldCapture.DrawMinimap(Manager.Batch, screenDefault.textureIcons, zoom);
            }
        }

        /// <summary>
        /// Draws only the captures whose rectangle intersects the given world bounds.
        /// </summary>
        public void DrawMinimap(BoundingRect worldBounds, float zoom)
        {
            foreach (WorldCapture worldCapture in captures)
            {
                if (worldBounds.Intersects(worldCapture.capture.Rectangle))
                    worldCapture.DrawMinimap(Manager.Batch, screenDefault.textureIcons, zoom);
            }
        }
    }
}
