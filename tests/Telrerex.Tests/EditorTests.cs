/*
 * Tests the map editor's world saving, loading, encryption, prerendering and rectangle merging.
 * All of these run inside one GameControl window that lives on its own background thread. Each
 * test hands its body to OnEditor, which queues it. The editor thread runs queued jobs from its
 * draw event and sends the result or exception back to the waiting test thread. PaintNewWorld
 * builds the same 16×16 world each time. Exported turns entities into XML strings, so two worlds
 * can be compared as text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Krypton;

using Telrerex.Engine;
using Telrerex.Engine.Server;
using Telrerex.Mapper;
using Xunit;

namespace Telrerex.Tests
{
    [Collection("GraphicsDevice")]
    public class EditorTests
    {
        // MonoGame draws only on the thread that made its first device, and a window made after a disposed one crashes:
        // one editor window serves every test and runs each test's body between two frames.
        private static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();
        /// <summary>
        /// Built on first use, so the first test that touches Editor pays for starting the window.
        /// </summary>
        private static readonly GameControl Editor = StartEditor();

        private static GameControl StartEditor()
        {
            GameControl control = null;
            TaskCompletionSource started = new TaskCompletionSource();
            new Thread(() =>
            {
                try
                {
                    control = new GameControl();
                    control.OnInitialize += (s, e) => started.SetResult();
                    // Each draw empties the whole queue. Jobs run on the editor's own thread,
                    // between frames.
                    control.OnDraw += (s, e) => { while (Jobs.TryTake(out Action job)) job(); };
                    control.Run();
                }
                catch (Exception fail) { started.TrySetException(fail); }
            }) { IsBackground = true }.Start();
            // Blocks until the window has initialized, so every job queued afterwards finds a
            // ready device.
            started.Task.GetAwaiter().GetResult();
            return control;
        }

        private static void OnEditor(Action<GameControl> body)
        {
            TaskCompletionSource done = new TaskCompletionSource();
            // An exception in the body is stored in the task. GetResult then rethrows it on the
            // test thread, where xUnit reports it.
            Jobs.Add(() => { try { body(Editor); done.SetResult(); } catch (Exception fail) { done.SetException(fail); } });
            done.Task.GetAwaiter().GetResult();
        }

        // A new 16x16 world: two painted tiles, a wall strip and a 2x2 wall block, a hull column, one entity of each kind.
        private static Telrerex.Mapper.World PaintNewWorld(GameControl gc)
        {
            Program.path = WorldTests.DataPath();
            Assert.True(gc.InitializeWorld("painted", "basic", 16, 2, GameMode.Deathmatch, "tests"));
            // Tiles are 32 pixels, so every wall and hull cell below is the pixel rectangle of its
            // grid cell.
            gc.world.ReturnTiles(0)[3, 2].index = 5;
            gc.world.ReturnTiles(1)[15, 15].index = 7;
            for (int x = 0; x < 16; x++) gc.world.walls[x, 0] = new Rectangle(x * 32, 0, 32, 32);
            foreach (Point cell in new[] { new Point(4, 4), new Point(5, 4), new Point(4, 5), new Point(5, 5) })
                gc.world.walls[cell.X, cell.Y] = new Rectangle(cell.X * 32, cell.Y * 32, 32, 32);
            // Four hull cells in column 8, rows 2–5, should merge into one hull: x 8·32 = 256, y
            // 2·32 = 64, height 4·32 = 128.
            for (int y = 2; y < 6; y++) gc.world.hulls[8, y] = new Rectangle(8 * 32, y * 32, 32, 32);
            gc.AddEntitySection(); gc.AddEntityLight(); gc.AddEntitySpawn(); gc.AddEntityStation();
            gc.AddEntityCapture(); gc.AddEntityReactor(); gc.AddEntityFlag();
            return gc.world;
        }

        private static string Exported(Telrerex.Engine.World world)
        {
            XmlDocument doc = new XmlDocument();
            // Each entity's XML is built on one shared XmlDocument, one line per entity. Equal
            // strings mean the same entities in the same order.
            return string.Join("\n", world.entities.Select(e => e.Export(doc).OuterXml));
        }

        [Fact]
        public void SavedWorldLoadsAgainWithItsTilesWallsHullsAndEntities()
        {
            OnEditor(gc =>
            {
                Telrerex.Mapper.World painted = PaintNewWorld(gc);
                gc.UpdateHulls();
                Assert.Equal(new[] { new Rectangle(256, 64, 32, 128) }, gc.world.ReturnRectHulls());
                Assert.Single(gc.world.krypton.Hulls);

                string file = WorldTests.CopyData() + "Maps/painted.map";
                Assert.True(gc.SaveWorld(file));
                Assert.True(gc.InitializeWorld(file, out Exception error), error?.ToString());

                for (byte layer = 0; layer < 2; layer++)
                    Assert.Equal(painted.ReturnTiles(layer).Cast<WorldTile>().Select(t => (t.texture, t.index)),
                        gc.world.ReturnTiles(layer).Cast<WorldTile>().Select(t => (t.texture, t.index)));
                Assert.Equal(painted.walls, gc.world.walls);
                Assert.Equal(painted.hulls, gc.world.hulls);
                Assert.Equal(7, gc.world.entities.Count);
                Assert.Equal(Exported(painted), Exported(gc.world));
            });
        }

        [Fact]
        public void PlainAndEncryptedSavesLoadInTheEditorAndOnTheServer()
        {
            OnEditor(gc =>
            {
                string painted = Exported(PaintNewWorld(gc)), root = WorldTests.CopyData();
                Assert.True(gc.SaveWorld(root + "Maps/plain.map"));
                // The second argument asks for an encrypted save. The file then must not contain
                // the plain "<world>" tag.
                Assert.True(gc.SaveWorld(root + "Maps/secret.map", true));
                Assert.DoesNotContain("<world>", File.ReadAllText(root + "Maps/secret.map"));

                Assert.True(gc.InitializeWorld(root + "Maps/secret.map", out Exception error), error?.ToString());
                Assert.Equal(painted, Exported(gc.world));
                foreach (string name in new[] { "plain", "secret" })
                {
                    HostWorld host = new HostWorld(name, root);
                    // Row 0 holds 16 wall cells, merged to 16·32 = 512 wide. The 2×2 block at cell
                    // (4,4) becomes 128,128 with a size of 64.
                    Assert.Equal(new[] { new Rectangle(0, 0, 512, 32), new Rectangle(128, 128, 64, 64) }, host.ReturnRectWalls().OrderBy(r => r.Y));
                    // Of the seven painted entities, the server world is expected to list only
                    // these four, in this order.
                    Assert.Equal(new[] { "section0", "light0", "spawn0", "station0" }, host.entities.Select(e => e.Name));
                }
            });
        }

        [Fact]
        public void PrerenderingAChunkAgainReleasesTheTargetsItReplaces()
        {
            OnEditor(gc =>
            {
                WorldChunk chunk = PaintNewWorld(gc).chunks[0, 0];
                Texture2D wall = new Texture2D(gc.GraphicsDevice, 1, 1);
                Func<Texture2D[]> prerender = () =>
                {
                    gc.world.PrerenderChunk(gc.GraphicsDevice, gc.batch, chunk);
                    gc.world.PrerenderChunksMinimap(gc.GraphicsDevice, gc.batch, wall);
                    chunk.PrerenderLightmap(gc.GraphicsDevice, gc.world.krypton, new HashSet<ShadowHull>());
                    return new[] { chunk.layers[0].prerender, chunk.prerenderMinimap, chunk.prerenderLightmap };
                };

                // The first call's targets must be disposed by the second call, which replaces
                // them. The second call's targets must stay alive.
                Texture2D[] replaced = prerender(), current = prerender();
                Assert.All(replaced, target => Assert.True(target.IsDisposed));
                Assert.All(current, target => Assert.False(target.IsDisposed));
            });
        }

        [Fact]
        public void ReturnFinalRectanglesJoinsRunsAndStacksRunsOfEqualPlaceAndWidth()
        {
            string[] grid = { "####..", "####..", "##.##.", "......", ".....#", ".....#" };
            OnEditor(gc =>
            {
                gc.world = new Telrerex.Mapper.World { length = 6 };
                Rectangle[,] cells = new Rectangle[6, 6];
                for (int y = 0; y < 6; y++)
                    for (int x = 0; x < 6; x++)
                        if (grid[y][x] == '#') cells[x, y] = new Rectangle(x * 32, y * 32, 32, 32);

                // Results are in cells, not pixels. Rows 0–1 stack into one 4×2 run. Row 2 has two
                // separate runs, and its width differs from the rows above. Column 5 stacks rows
                // 4–5 into one 1×2 block.
                Assert.Equal(new[] { new Rectangle(0, 0, 4, 2), new Rectangle(0, 2, 2, 1), new Rectangle(3, 2, 2, 1), new Rectangle(5, 4, 1, 2) },
                    gc.ReturnFinalRectangles(cells));
            });
        }
    }
}
