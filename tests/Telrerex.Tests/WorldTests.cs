/*
 * Checks map loading and geometry on the shipped data. Every shipped map is loaded through
 * HostWorld and must have the standard walls, a single light, spawn teams that fit its mode and
 * only the objective entities of its mode. Together the maps must cover all eight modes. Other
 * tests load an AES-encrypted copy of a map, check that a missing map or set is reported by name,
 * and trace BoundingRect and Collision with small numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Xna.Framework;

using Krypton.Common;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Xunit;

namespace Telrerex.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// A World with no additions, used to call Initialize directly instead of going through
        /// HostWorld.
        /// </summary>
        private class MapWorld : World { }

        /// <summary>
        /// Every shipped map must have exactly these walls: four 32-pixel borders of a 512 by 512
        /// area and a 64 by 64 block at its center.
        /// </summary>
        private static readonly Rectangle[] Walls =
        {
            new Rectangle(0, 0, 512, 32), new Rectangle(0, 480, 512, 32), new Rectangle(0, 32, 32, 448),
            new Rectangle(480, 32, 32, 448), new Rectangle(224, 224, 64, 64)
        };

        /// <summary>
        /// Climbs from the output directory until the folder holding Telrerex.sln is found, then
        /// returns the server data path with a trailing separator.
        /// </summary>
        internal static string DataPath()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Telrerex.sln"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "Telrerex.Server", "data") + Path.DirectorySeparatorChar;
        }

        private static World Load(string path, string name)
        {
            return new Telrerex.Engine.Server.HostWorld(name, path);
        }

        /// <summary>
        /// Makes a temporary data root holding only the basic set and an empty Maps folder. Tests
        /// write their own maps into it and delete it afterwards.
        /// </summary>
        internal static string CopyData()
        {
            string source = DataPath(), copy = Path.Combine(Path.GetTempPath(), "telrerex-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(copy + "Maps");
            Directory.CreateDirectory(copy + "Sets/basic");
            foreach (string file in Directory.GetFiles(source + "Sets/basic"))
                File.Copy(file, copy + "Sets/basic/" + Path.GetFileName(file));
            return copy;
        }

        private static HashSet<Team> SpawnTeams(World world)
        {
            // Collapses spawns to their distinct teams, so maps with several spawns per team
            // compare equal.
            return new HashSet<Team>(world.entitySpawns.Select(s => s.Team));
        }

        [Fact]
        public void EveryShippedMapLoadsWithTheEntitiesItsModeNeeds()
        {
            string path = DataPath();
            HashSet<GameMode> modes = new HashSet<GameMode>();

            foreach (string file in Directory.GetFiles(path + "Maps", "*.map"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                World world = Load(path, name);
                modes.Add(world.mode);

                Assert.Equal(name, world.name);
                Assert.False(world.set.error);
                Assert.True(world.XmlLoadBlockers("walls").SetEquals(Walls));
                Assert.Single(world.entityLights);

                switch (world.mode)
                {
                    case GameMode.Deathmatch:
                        Assert.Equal(new[] { Team.Everyone }, SpawnTeams(world));
                        break;
                    case GameMode.SquadDeathmatch:
                        Assert.Equal(new[] { Team.TeamA, Team.TeamB, Team.TeamC, Team.TeamD }, SpawnTeams(world).OrderBy(t => t));
                        break;
                    default:
                        Assert.Equal(new[] { Team.TeamA, Team.TeamB }, SpawnTeams(world).OrderBy(t => t));
                        break;
                }

                // Capture points appear only in Domination, reactors only in BaseAttack, and flags
                // only in CaptureTheFlag, one each for TeamA and TeamB.
                Assert.Equal(world.mode == GameMode.Domination, world.entityCaptures.Count > 0);
                Assert.Equal(world.mode == GameMode.BaseAttack, world.entityReactors.Count > 0);
                Assert.Equal(world.mode == GameMode.CaptureTheFlag ? new[] { Team.TeamA, Team.TeamB } : new Team[0], world.entityFlags.Select(f => f.Team).OrderBy(t => t));
            }

            // The shipped maps cover each of the GameMode values 0 to 7 at least once.
            Assert.Equal(Enumerable.Range(0, 8).Select(m => (GameMode)m), modes.OrderBy(m => m));
        }

        [Fact]
        public void AnEncryptedMapLoadsLikeThePlainOne()
        {
            string path = CopyData();
            try
            {
                // Only the map is encrypted; the set stays plain, so any difference would come
                // from decryption.
                File.WriteAllText(path + "Maps/ctf_tiny.map", Crypto.EncryptStringAES(File.ReadAllText(DataPath() + "Maps/ctf_tiny.map"), "MAP_ENCRYPTION_KEY"));

                World plain = Load(DataPath(), "ctf_tiny"), encrypted = Load(path, "ctf_tiny");

                Assert.Equal(plain.name, encrypted.name);
                Assert.Equal(plain.mode, encrypted.mode);
                // Entities are compared in order by name and position.
                Assert.Equal(plain.entities.Select(e => e.Name + e.Position), encrypted.entities.Select(e => e.Name + e.Position));
                Assert.True(encrypted.XmlLoadBlockers("walls").SetEquals(Walls));
            }
            finally
            {
                Directory.Delete(path, true);
            }
        }

        [Fact]
        public void AMissingMapOrSetIsReportedByName()
        {
            string path = CopyData();
            try
            {
                // The map is copied with its set changed to one that doesn't exist.
                File.WriteAllText(path + "Maps/lost.map", File.ReadAllText(DataPath() + "Maps/dm_tiny.map").Replace("<set>basic</set>", "<set>gone</set>"));

                World world = new MapWorld();
                // A missing set throws a plain Exception, records MissingSet with set.xml as the
                // failing file, and quotes the set name in the message.
                Exception error = Assert.Throws<Exception>(() => world.Initialize(path + "Maps/lost.map"));
                Assert.Equal(FileStatus.MissingSet, world.fileError);
                Assert.Equal("set.xml", world.set.errorFile);
                Assert.Contains("\"gone\"", error.Message);

                world = new MapWorld();
                error = Assert.Throws<Exception>(() => world.Initialize(path + "Maps/nowhere.map"));
                Assert.Equal(FileStatus.MissingMap, world.fileError);
                Assert.Contains("\"nowhere\"", error.Message);
            }
            finally
            {
                Directory.Delete(path, true);
            }
        }

        [Fact]
        public void BoxesIntersectInflateAndArePushedOutOfWalls()
        {
            // Arguments are x, y, width, height, so Top is 20 and Bottom is 20 + 40 = 60.
            BoundingRect box = new BoundingRect(10, 20, 30, 40);
            Assert.Equal(20, box.Top);
            Assert.Equal(60, box.Bottom);
            Assert.True(box.Intersects(new BoundingRect(39, 59, 5, 5)));
            // The right edge is 10 + 30 = 40, and a box starting at x = 40 only touches it, so
            // they don't intersect; the box before overlaps by one pixel at the corner.
            Assert.False(box.Intersects(new BoundingRect(40, 20, 5, 5)));
            Assert.True(box.Intersects(new Rectangle(0, 0, 11, 21)));

            // Inflate grows each side, giving x 10 - 5, y 20 - 10, width 30 + 10, height 40 + 20.
            // It returns a new box and leaves the original and the center (25, 40) unchanged.
            BoundingRect inflated = box.Inflate(5, 10);
            Assert.Equal(new BoundingRect(5, 10, 40, 60), inflated);
            Assert.Equal(new BoundingRect(10, 20, 30, 40), box);
            Assert.Equal(box.Center, inflated.Center);

            HashSet<Rectangle> walls = new HashSet<Rectangle> { new Rectangle(100, 100, 100, 20) };
            // The wall spans y 100 to 120. A radius of 10 at y 95 reaches 105, so the point is
            // pushed up to y 90, where its reach ends at the wall's top edge.
            Vector2 inside = new Vector2(150, 95);
            Assert.True(Collision.Check(walls, ref inside, 10));
            Assert.Equal(new Vector2(150, 90), inside);

            // At y 80 the reach ends at 90, short of the wall, so Check returns false and leaves
            // the position unchanged.
            Vector2 clear = new Vector2(150, 80);
            Assert.False(Collision.Check(walls, ref clear, 10));
            Assert.Equal(new Vector2(150, 80), clear);
        }
    }
}
