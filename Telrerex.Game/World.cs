/*
 * Game-side world that loads a map file and sorts wall and hull rectangles into the chunks they
 * overlap. It then builds static lights, shadow hulls and prerendered chunk and minimap images.
 * The steps build on each other in the order LoadMap, LoadContent, GenerateWorld. GenerateWorld
 * also creates one Light2D for each station, capture, reactor and flag, stores it on that entity
 * and adds it to krypton's dynamic lights, and registers a Poem that spins stations while they
 * hold a package. The two collision checks keep float counters that either throttle contact with
 * stations or time contact with sections.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Krypton;
using Krypton.Common;
using Krypton.Lights;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;

namespace Telrerex.Game
{
    class World : Telrerex.Engine.World
    {
        public Poem updateStationsPoem;

        public float stationCollisionFlood;
        public float sectionCollisionFlood;

        public World()
            : base()
        {
            // Sets the base import flags: lights, stations and captures on, spawns off.
            importLights = true;
            importSpawns = false;
            importStations = true;
            importCaptures = true;
        }

        public void LoadMap(string file, string path)
        {
            // For file "arena" and path "data/", this reads "data/Maps/arena.map", so path needs
            // its trailing separator.
            base.Initialize(path + "Maps/" + file + ".map");
        }

        public void LoadContent(GraphicsDevice device, Texture2D defaultTexture)
        {
            set.LoadContent(device, defaultTexture);

            base.XmlLoadTiles();
            base.XmlLoadEntities(true);

            HashSet<Rectangle> blocksWalls = base.XmlLoadBlockers("walls");
            HashSet<Rectangle> blocksHulls = base.XmlLoadBlockers("hulls");

            // A block that overlaps several chunks is added to each of them, so every chunk it
            // touches holds a copy of the rectangle.
            foreach (Rectangle block in blocksWalls)
                foreach (WorldChunk chunk in base.ReturnChunks(block))
                    chunk.rectWalls.Add(block);

            foreach (Rectangle block in blocksHulls)
                foreach (WorldChunk chunk in base.ReturnChunks(block))
                    chunk.rectHulls.Add(block);
        }

        public void GenerateWorld(Core.Manager manager, PoemStack poemStack)
        {
            // Static lights and hulls are registered before chunks are prerendered.
            krypton.LightsStatic.AddRange(base.ReturnLights());
            krypton.Hulls.AddRange(base.CreateShadowHulls());

            base.PrerenderChunks(manager.GraphicsDevice, manager.Batch);
            base.PrerenderChunksMinimap(manager.GraphicsDevice, manager.Batch, Globals.TextureBlank);

            // The station poem is registered before the entity lights are created below.
            this.SetupStations(poemStack);

            krypton.LightsDynamic.AddRange(ReturnStationsLights());
            krypton.LightsDynamic.AddRange(ReturnCapturesLights());
            krypton.LightsDynamic.AddRange(ReturnReactorsLights());
            krypton.LightsDynamic.AddRange(ReturnFlagsLights());
        }

        public void SetupStations(PoemStack stack)
        {
            // A map without stations gets no poem, and updateStationsPoem stays null.
            if (entityStations.Count == 0)
                return;

            updateStationsPoem = new Poem(false, 0, false);
            stack.Add(updateStationsPoem, true);

            // On each poem update, a station with no package resets to angle 0, and any other
            // advances by the fixed rotate speed in degrees. Example: at 359 degrees with a step
            // of 2, the total of 361 exceeds 360 and wraps to 0.
            updateStationsPoem.OnUpdated = delegate(Telrerex.Engine.Components.Poem poem)
            {
                foreach (EntityStation entityStation in entityStations)
                {
                    if (entityStation.CurrentPackage == EntityStationType.None)
                    {
                        entityStation.rotation = 0;
                    }
                    else
                    {
                        float degrees = MathHelper.ToDegrees(entityStation.rotation) + Globals.ReturnFixed(Consts.STATION_ROTATE_SPEED);

                        entityStation.rotation = MathHelper.ToRadians(degrees > 360 ? 0 : degrees);
                    }
                }
            };
        }

        public List<ILight2D> ReturnStationsLights()
        {
            List<ILight2D> l = new List<ILight2D>();

            foreach (EntityStation entityStation in entityStations)
            {
                // Station lights start off; the same light object is stored on the entity and
                // returned in the list.
                entityStation.light = new Light2D()
                {
                    IsOn = false,
                    Texture = textureLight,
                    Position = entityStation.position,
                    Intensity = 0.6f,
                    Range = 100
                };

                l.Add(entityStation.light);
            }

            return l;
        }

        public List<ILight2D> ReturnCapturesLights()
        {
            List<ILight2D> l = new List<ILight2D>();

            foreach (EntityCapture entityCapture in entityCaptures)
            {
                // Capture lights start on, in white, with range 64.
                entityCapture.light = new Light2D()
                {
                    IsOn = true,
                    Color = Color.White,
                    Texture = textureLight,
                    Position = entityCapture.position,
                    Intensity = 0.7f,
                    Range = 64
                };

                l.Add(entityCapture.light);
            }

            return l;
        }

        public List<ILight2D> ReturnReactorsLights()
        {
            List<ILight2D> l = new List<ILight2D>();

            foreach (EntityReactor entityReactor in entityReactors)
            {
                // Reactor lights start off, in red, with the shortest range, 32.
                entityReactor.light = new Light2D()
                {
                    IsOn = false,
                    Color = Color.Red,
                    Texture = textureLight,
                    Position = entityReactor.position,
                    Intensity = 0.6f,
                    Range = 32
                };

                l.Add(entityReactor.light);
            }

            return l;
        }

        public List<ILight2D> ReturnFlagsLights()
        {
            List<ILight2D> l = new List<ILight2D>();

            foreach (EntityFlag entityFlag in entityFlags)
            {
                Color color = Color.White;

                // Only TeamA and TeamB flags get a team color; any other team keeps white.
                switch (entityFlag.Team)
                {
                    case Telrerex.Engine.Team.TeamA:
                        color = Consts.COLOR_OVERLAY_A;
                        break;
                    case Telrerex.Engine.Team.TeamB:
                        color = Consts.COLOR_OVERLAY_B;
                        break;
                }

                entityFlag.light = new Light2D()
                {
                    IsOn = true,
                    Color = color,
                    Texture = textureLight,
                    Position = entityFlag.position,
                    Intensity = 0.7f,
                    Range = 64
                };

                l.Add(entityFlag.light);
            }

            return l;
        }

        public EntityStation CheckStationCollision(GameTime gameTime, HashSet<WorldChunk> playerChunks, Player player)
        {
            // After a hit, checks are suspended while the counter drains by Globals.Delta per
            // call, and null is returned even if the player is standing on a station.
            if (stationCollisionFlood > 0)
            {
                stationCollisionFlood -= Globals.Delta;

                return null;
            }

            // Only stations in the given chunks are tested, and the first one the player overlaps
            // wins.
            foreach (EntityStation entityStation in base.ReturnChunkStations(playerChunks))
            {
                Rectangle targetRect = entityStation.Rectangle;

                if (player.rectF.Intersects(targetRect))
                {
                    // The cooldown starts on contact even for an inactive player, who still gets
                    // null back.
                    stationCollisionFlood = Consts.STATION_FLOOD_TIME;

                    return player.active ? entityStation : null;
                }
            }

            return null;
        }

        public EntitySection CheckSectionCollision(GameTime gameTime, HashSet<WorldChunk> playerChunks, Player player)
        {
            foreach (EntitySection entitySection in base.ReturnChunkSections(playerChunks))
            {
                Rectangle targetRect = entitySection.Rectangle;

                // Matches the first section in the given chunks that overlaps the player and whose
                // CheckAllowValue rejects the player's team.
                if (player.rectF.Intersects(targetRect) && !entitySection.CheckAllowValue(player.team))
                {
                    // The counter drops by Delta on every call made while inside such a section.
                    sectionCollisionFlood-= Globals.Delta;

                    return player.active ? entitySection : null;
                }
            }

            // Leaving every such section resets the counter to SECTION_FLOOD_TIME, so it tracks
            // continuous time spent inside one.
            sectionCollisionFlood = Consts.SECTION_FLOOD_TIME;

            return null;
        }
    }
}
