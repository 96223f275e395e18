/*
 * Shows a full-display minimap of the world while toggled, rotated with the camera.
 * RenderToTexture draws the map into a render target sized by ReloadInterface, and DrawScreen only
 * stretches that target over a dark backdrop, so the picture is as current as the last
 * RenderToTexture call. Walls and team-restricted sections are drawn in scaled world space. A
 * second pass then draws players, game-mode markers and the local player with positions scaled by
 * hand, so sprites keep a fixed half size at any zoom. A key shows the map, either as a press
 * toggle or while held.
 */
using Telrerex.Engine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Game.Screens
{
    class ScreenMultiplayerUiMinimap : ScreenMultiplayerUiBase
    {
        Color backgroundColor = Color.Black * 0.7f;
        Color wallColor = Color.White * 0.5f;
        Color sectionColor = Color.OrangeRed * 0.25f;

        RenderTarget2D finalRenderTarget;
        Rectangle minimapArea;
        Vector2 minimapCenter;

        /// <summary>
        /// The share of the display's shorter side that the whole world is fitted into.
        /// </summary>
        float usefulArea = 0.8f;
        public bool isToggled;

        public ScreenMultiplayerUiMinimap(ScreenMultiplayer screenDefault)
        {
            this.screenDefault = screenDefault;
            CanFocus = true;
            AllowsFocusThrough = true;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            // Initial visibility comes from the network session's minimap setting.
            overrideVisible = screenDefault.network.minimap;
            AddVisibilityCommand("draw.screen.minimap");

            minimapArea = new Rectangle(0, 0, 0, 0);
            minimapCenter = new Vector2(0, 0);

            ReloadInterface();
        }

        public override void ReloadInterface()
        {
            base.ReloadInterface();
            
            minimapArea.Width = Manager.DisplayWidth;
            minimapArea.Height = Manager.DisplayHeight;
            minimapCenter.X = minimapArea.Width / 2;
            minimapCenter.Y = minimapArea.Height / 2;

            // The previous target is disposed before a new one is made at the current display
            // size, so each resize frees the old texture.
            if (finalRenderTarget != null) finalRenderTarget.Dispose();
            finalRenderTarget = new RenderTarget2D(Manager.GraphicsDevice, minimapArea.Width, minimapArea.Height);
        }

        public override void UpdateInput(GameTime gameTime)
        {
            base.UpdateInput(gameTime);
            
            if (Manager.Configuration.mpMinimapToggle) // toggled by pressing, constant update
            {
                if (Manager.Input.KeyPressed(Manager.Configuration.KEY_MINIMAP))
                {
                    Toggle(!isToggled);
                }
            }
            else // toggled by holding, update when changes
            {
                bool pressed = Manager.Input.KeyDown(Manager.Configuration.KEY_MINIMAP);
                // Toggle is called only when the held state differs from the current one, not on
                // every frame.
                if (pressed != isToggled)
                {
                    Toggle(pressed);
                }
            }
        }

        public override void DrawScreen(GameTime gameTime)
        {
            if (isToggled)
            {
                Manager.Batch.Begin();
                Manager.Batch.Draw(Globals.TextureBlank, minimapArea, backgroundColor);
                Manager.Batch.Draw(finalRenderTarget, minimapArea, Color.White);
                Manager.Batch.End();
            }
        }

        float ScaledZoomLevel
        {
            get
            {
                // Converts world units to minimap pixels. On a 1920x1080 display with a world size
                // of 2000, this gives 1080 * 0.8 / 2000 = 0.432.
                return System.Math.Min(minimapArea.Width, minimapArea.Height) * usefulArea / screenDefault.world.size;
            }
        }

        public void Toggle(bool value)
        {
            if (value)
            {
                isToggled = true;
                Update(null);
            }
            else
            {
                isToggled = false;
            }
        }

        public void RenderToTexture()
        {
            // While hidden, the target keeps its last drawing and DrawScreen does not show it.
            if (!isToggled) { return; }
            
            Vector2 worldCenter = new Vector2(screenDefault.world.size / 2);
            float rotation = screenDefault.camera.Rotation;
            float zoomLevel = ScaledZoomLevel;
            // Moves the world centre to the origin, rotates by the camera angle, scales to the
            // minimap, then shifts to the target's centre, so the world centre lands at the middle
            // of the minimap.
            Matrix matrix = Matrix.CreateTranslation(-worldCenter.X, -worldCenter.Y, 0) * Matrix.CreateRotationZ(rotation) * Matrix.CreateScale(zoomLevel) * Matrix.CreateTranslation(minimapCenter.X, minimapCenter.Y, 0);
            Manager.GraphicsDevice.SetRenderTarget(finalRenderTarget);
            // Drawing goes to finalRenderTarget until the reset to null at the end. Clearing to
            // transparent lets DrawScreen's black backdrop show through the empty areas.
            Manager.GraphicsDevice.Clear(Color.Transparent);

            Manager.Batch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, matrix);

            WorldChunk[,] chunks = screenDefault.world.chunks;
            int ucX = chunks.GetUpperBound(0);
            int ucY = chunks.GetUpperBound(1);

            // The bounds are inclusive and are read from the array itself, so any base index
            // works.
            for (int cx = chunks.GetLowerBound(0); cx <= ucX; cx++)
            {
                for (int cy = chunks.GetLowerBound(1); cy <= ucY; cy++)
                {
                    var chunk = chunks[cx, cy];

                    Manager.Batch.Draw(chunk.prerenderMinimap, chunk.rectangle, wallColor);
                }
            }

            if (screenDefault.player.team != Team.Spectator) // spectators see everything
            {
                foreach (EntitySection section in screenDefault.world.entitySections)
                {
                    // Sections that reject the player's team are tinted.
                    if (!section.CheckAllowValue(screenDefault.player.team))
                    {
                        Manager.Batch.Draw(Globals.TextureBlank, section.Rectangle, sectionColor);
                    }
                }
            }

            Manager.Batch.End();

            // Same transform as above but without the scale step. Positions are multiplied by
            // zoomLevel by hand below, so sprites are not shrunk with the map and stay at half
            // their own scale.
            Matrix semiMatrix = Matrix.CreateTranslation(-worldCenter.X * zoomLevel, -worldCenter.Y * zoomLevel, 0) * Matrix.CreateRotationZ(rotation) * Matrix.CreateTranslation(minimapCenter.X, minimapCenter.Y, 0);

            Manager.Batch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, semiMatrix);

            foreach (var pair in screenDefault.network.players)
            {
                // Other players show only if active and either the viewer is a spectator or that
                // player's drawOverlay flag is set.
                if (pair.Value.active && (screenDefault.player.team == Team.Spectator || pair.Value.drawOverlay))
                {
                    Manager.Batch.Draw(pair.Value.texture, pair.Value.position * zoomLevel, pair.Value.spriteFilled, pair.Value.drawNameColor, pair.Value.rotation, pair.Value.origin, pair.Value.scale * 0.5f, 0, 1);
                }
            }

            // Game modes that implement IScreenMinimapAble draw their markers in this same pass
            // and get zoomLevel to scale positions the same way.
            if (screenDefault.screenGameMode is IScreenMinimapAble) { ((IScreenMinimapAble)screenDefault.screenGameMode).DrawMinimap(zoomLevel); }

            // The local player is drawn last, so it sits on top of everything else.
            if (screenDefault.player.active)
            {
                Manager.Batch.Draw(screenDefault.player.texture, screenDefault.player.position * zoomLevel, screenDefault.player.spriteFilled, screenDefault.player.drawNameColor, screenDefault.player.rotation, screenDefault.player.origin, screenDefault.player.scale * 0.5f, 0, 1);
            }

            Manager.Batch.End();

            Manager.GraphicsDevice.SetRenderTarget(null);
        }
    }
}
