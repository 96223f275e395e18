/*
 * Starts the map editor. Main reads the command line, sets the static path from it and hooks the
 * control's events: on initialize a world is opened or created, and when neither starts the editor
 * exits. Each draw frame renders the tile layers and one icon per entity through the camera,
 * inside the lighting pass.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Telrerex.Engine;
using Telrerex.Engine.Variables;

namespace Telrerex.Mapper
{
    /// <summary>
    /// Starts the editor: "-path DIR" is the root holding Sets/; "-map FILE" opens that map, without it a new empty world starts.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set in Main before control.Run, so it already holds the root when the initialize handler
        /// runs.
        /// </summary>
        public static string path;

        static void Main(string[] args)
        {
            CommandArguments arguments = new CommandArguments(args);
            path = Constants.CurrentPath(arguments);

            GameControl control = new GameControl();
            control.OnInitialize += (sender, e) =>
            {
                Exception error;
                // Without a "-map" argument the new world gets fixed settings and the system
                // user's name.
                bool started = arguments["map"] != null
                    ? control.InitializeWorld(arguments["map"], out error)
                    : control.InitializeWorld("untitled", "basic", 32, 2, GameMode.Deathmatch, Environment.UserName);

                if (!started)
                    control.Exit();
            };
            control.OnDraw += (sender, e) => Draw(control);
            control.Run();
        }

        static void Draw(GameControl control)
        {
            GraphicsDevice device = control.GraphicsDevice;
            World world = control.world;

            // Nothing is drawn until a world is loaded.
            if (!control.loaded)
                return;

            // Hulls are rebuilt only when flagged, and before the lighting pass starts.
            if (control.hullsNeedUpdate)
                control.UpdateHulls();

            // LightsDrawBegin and LightsDrawEnd bracket the whole frame; everything between goes
            // through one batch using the camera matrix.
            world.LightsDrawBegin(device, control.batch, control.camera);
            device.Clear(Color.Black);
            control.batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, control.camera.Matrix);

            for (byte layer = 0; layer < world.layers; layer++)
                world.Draw(control.batch, layer, true);

            foreach (IEntity entity in world.entities)
            {
                // The first matching type picks the icon; an entity of no listed type gets the
                // base texture.
                Texture2D icon = entity switch
                {
                    EntitySection => control.textureEntitySection,
                    EntityLight => control.textureEntityLight,
                    EntitySpawn => control.textureEntitySpawn,
                    EntityStation => control.textureEntityStation,
                    EntityCapture => control.textureEntityCapture,
                    EntityFlag => control.textureEntityFlag,
                    _ => control.textureEntityBase
                };
                control.batch.Draw(icon, entity.EditorRectangle, entity.EditorColor);
            }

            control.batch.End();
            world.LightsDrawEnd();
        }
    }
}
