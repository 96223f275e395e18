/*
 * Loads a square tile map from an XML map file, or sets up an empty one, and splits it into a grid
 * of square chunks. Map entities, wall and hull rectangles, shadow hulls and player indices are
 * indexed by the chunks they overlap, so later queries only touch nearby chunks. Initialize sets
 * the map properties and calls InitializeChunks. XmlLoadTiles and XmlLoadEntities then fill the
 * grid, and the Create...List methods link each entity to its chunks. Each frame, Update turns a
 * camera position into the chunk range that Draw, DrawDebug and the lighting calls read. Lighting
 * needs InitializeKrypton after the ambient colour is known, then LightsDrawBegin, the scene and
 * LightsDrawEnd, in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Krypton;
using Krypton.Lights;
using Krypton.Common;

using Telrerex.Engine.Components;
using Telrerex.Engine.Variables;

namespace Telrerex.Engine {
	/// <summary>
	/// Abstract, and every field is public and shared by the loading, chunk-indexing and drawing
	/// methods below. Most methods assume an Initialize overload has already created entities, set
	/// and chunks.
	/// </summary>
	public abstract class World {
		/// <summary>
		/// Import switches are read only by XmlLoadEntities. A false value makes it skip nodes of
		/// that type, so they never reach entities or the typed lists.
		/// </summary>
		public bool importSections = true;
		public bool importLights = true;
		public bool importSpawns = true;
		public bool importStations = true;
		public bool importCaptures = true;
		public bool importReactors = true;
		public bool importFlags = true;

		/// <summary>
		/// Typed lists are rebuilt from entities by the Create...List methods, and each item's
		/// index is its position here. The New... methods append to them directly.
		/// </summary>
		public List<EntitySection> entitySections = new List<EntitySection>();
		public List<EntityLight> entityLights = new List<EntityLight>();
		public List<EntitySpawn> entitySpawns = new List<EntitySpawn>();
		public List<EntityStation> entityStations = new List<EntityStation>();
		public List<EntityCapture> entityCaptures = new List<EntityCapture>();
		public List<EntityReactor> entityReactors = new List<EntityReactor>();
		public List<EntityFlag> entityFlags = new List<EntityFlag>();

		/// <summary>
		/// Every Lights... method checks this first and returns at once when it is false, so no
		/// Krypton drawing happens.
		/// </summary>
		public bool kryptonDraw = true;

		/// <summary>
		/// Master list of all loaded or created entities, used for name checks and as the source of
		/// the typed lists. It is null until an Initialize overload runs.
		/// </summary>
		public List<IEntity> entities;

		/// <summary>
		/// Number of extra chunks added on every side when LightsDrawBegin collects shadow hulls,
		/// so hulls just outside the visible range are included.
		/// </summary>
		private const int LIGHTING_CHUNK_OFFSET = 2;

		public KryptonEngine krypton;
		public Texture2D textureLight;
		/// <summary>
		/// Parsed map document, set only by Initialize(string). The XmlLoad... methods read from
		/// it, so that overload must have run before them.
		/// </summary>
		public XmlDocument doc;

		// used for game world
		public const short TILE_SIZE = 32;
		public const short TILE_RADIUS = 16; // 32 / 2

		/// <summary>
		/// Square grid indexed [x, y], chunkRows by chunkRows, built by InitializeChunks.
		/// </summary>
		public WorldChunk[,] chunks;
		public WorldSet set;
		public Color ambient;
		public GameMode mode;
		public StringBuilder script;
		public FileStatus fileError;

		public byte layers;
		/// <summary>
		/// length is the map side in tiles and size the side in pixels (length * TILE_SIZE).
		/// </summary>
		public int length;
		public int size;

		/// <summary>
		/// chunkSize is the chunk side in pixels, chunkRows the number of chunks per side, and
		/// chunkTiles the number of tiles per chunk side. InitializeChunks sets all three.
		/// </summary>
		public int chunkSize;
		public int chunkRows;
		public int chunkTiles;

		/// <summary>
		/// Visible chunks across and down, from CalculateChunkBounds. Update uses them to centre
		/// the chunk range on the camera.
		/// </summary>
		public int screenChunksX;
		public int screenChunksY;

		/// <summary>
		/// Update writes this chunk range for the current frame. Draw, DrawDebug and the lightmap
		/// loop treat min as inclusive and max as exclusive, but ReturnChunks treats max as
		/// inclusive.
		/// </summary>
		public int minChunkX;
		public int minChunkY;
		public int maxChunkX;
		public int maxChunkY;

		/// <summary>
		/// chunkWorldRect covers the whole map in pixels. chunkRenderRect is the pixel area of the
		/// current chunk range and is updated by Update.
		/// </summary>
		public Rectangle chunkWorldRect;
		public Rectangle chunkRenderRect;

		public Vector2 cameraStartPosition;
		public float cameraStartZoom;

		#region Map Entities

		/// <summary>
		/// Rebuilds entitySections from entities, in list order, and links each section to every
		/// chunk its Rectangle overlaps, both ways. The chunk's list gets the section, and the
		/// section keeps the chunk set. The other six Create...List methods follow the same steps
		/// for their own type.
		/// </summary>
		public void CreateSectionList() {
			entitySections = new List<EntitySection>();

			foreach(IEntity e in this.entities) {
				if((e) is EntitySection) {
					EntitySection section = (EntitySection)(e);

					// The range is inclusive at both ends, so a rectangle whose right or bottom
					// edge lands exactly on a chunk border also picks up the next chunk.
					HashSet<WorldChunk> entityChunks = this.ReturnChunks(section.Rectangle);

					foreach(WorldChunk chunk in entityChunks) {
						chunk.entitySections.Add(section);
					}

					// Count is read before the Add below, so the first section gets 0, the next 1,
					// and so on, cast to short.
					section.index = (short)this.entitySections.Count;
					section.chunks = entityChunks;

					this.entitySections.Add(section);
				}
			}
		}

		/// <summary>
		/// Same steps as CreateSectionList, for lights.
		/// </summary>
		public void CreateLightList() {
			this.entityLights = new List<EntityLight>();

			foreach(IEntity e in this.entities) {
				if((e) is EntityLight) {
					EntityLight light = (EntityLight)(e);

					HashSet<WorldChunk> entityChunks = this.ReturnChunks(light.Rectangle);

					foreach(WorldChunk chunk in entityChunks) {
						chunk.entityLights.Add(light);
					}

					light.index = (short)this.entityLights.Count;
					light.chunks = entityChunks;

					this.entityLights.Add(light);
				}
			}
		}

		/// <summary>
		/// Same steps as CreateSectionList, for spawns.
		/// </summary>
		public void CreateSpawnList() {
			this.entitySpawns = new List<EntitySpawn>();

			foreach(IEntity e in this.entities) {
				if((e) is EntitySpawn) {
					EntitySpawn spawn = (EntitySpawn)(e);

					HashSet<WorldChunk> entityChunks = this.ReturnChunks(spawn.Rectangle);

					foreach(WorldChunk chunk in entityChunks) {
						chunk.entitySpawns.Add(spawn);
					}

					spawn.index = (short)this.entitySpawns.Count;
					spawn.chunks = entityChunks;

					this.entitySpawns.Add(spawn);
				}
			}
		}

		/// <summary>
		/// Same steps as CreateSectionList, for stations.
		/// </summary>
		public void CreateStationList() {
			this.entityStations = new List<EntityStation>();

			foreach(IEntity e in this.entities) {
				if((e) is EntityStation) {
					EntityStation station = (EntityStation)(e);

					HashSet<WorldChunk> entityChunks = this.ReturnChunks(station.Rectangle);

					foreach(WorldChunk chunk in entityChunks) {
						chunk.entityStations.Add(station);
					}

					station.index = (short)this.entityStations.Count;
					station.chunks = entityChunks;

					this.entityStations.Add(station);
				}
			}
		}

		/// <summary>
		/// Same steps as CreateSectionList, for captures.
		/// </summary>
		public void CreateCaptureList() {
			this.entityCaptures = new List<EntityCapture>();

			foreach(IEntity e in this.entities) {
				if((e) is EntityCapture) {
					EntityCapture capture = (EntityCapture)(e);

					HashSet<WorldChunk> entityChunks = this.ReturnChunks(capture.Rectangle);

					foreach(WorldChunk chunk in entityChunks) {
						chunk.entityCaptures.Add(capture);
					}

					capture.index = (short)this.entityCaptures.Count;
					capture.chunks = entityChunks;

					this.entityCaptures.Add(capture);
				}
			}
		}

		/// <summary>
		/// Same steps as CreateSectionList, for reactors.
		/// </summary>
		public void CreateReactorList() {
			this.entityReactors = new List<EntityReactor>();

			foreach(IEntity e in this.entities) {
				if((e) is EntityReactor) {
					EntityReactor reactor = (EntityReactor)(e);

					HashSet<WorldChunk> entityChunks = this.ReturnChunks(reactor.Rectangle);

					foreach(WorldChunk chunk in entityChunks) {
						chunk.entityReactors.Add(reactor);
					}

					reactor.index = (short)this.entityReactors.Count;
					reactor.chunks = entityChunks;

					this.entityReactors.Add(reactor);
				}
			}
		}

		/// <summary>
		/// Same steps as CreateSectionList, for flags.
		/// </summary>
		public void CreateFlagList() {
			this.entityFlags = new List<EntityFlag>();

			foreach(IEntity e in this.entities) {
				if((e) is EntityFlag) {
					EntityFlag flag = (EntityFlag)(e);

					HashSet<WorldChunk> entityChunks = this.ReturnChunks(flag.Rectangle);

					foreach(WorldChunk chunk in entityChunks) {
						chunk.entityFlags.Add(flag);
					}

					flag.index = (short)this.entityFlags.Count;
					flag.chunks = entityChunks;

					this.entityFlags.Add(flag);
				}
			}
		}

		/// <summary>
		/// Creates a 100 by 100 section at position, open to all four teams, with a generated name
		/// such as section0. It goes into entities and entitySections, but gets no chunk links or
		/// index until CreateSectionList runs again.
		/// </summary>
		public IEntity NewEntitySection(Vector2 position) {
			EntitySection section = new EntitySection() {
				Name = this.EntityValidName("", "section"),

				Size = new Vector2(100),
				Position = position,

				AllowTeamA = true,
				AllowTeamB = true,
				AllowTeamC = true,
				AllowTeamD = true
			};

			this.entities.Add(section);
			this.entitySections.Add(section);

			return section;
		}

		/// <summary>
		/// Creates a white light with intensity 1 and range 100, using the given texture.
		/// </summary>
		public IEntity NewEntityLight(Vector2 position, Texture2D textureLight) {
			EntityLight light = new EntityLight() {
				Name = this.EntityValidName("", "light"),

				light = new Light2D() {
					Texture = textureLight,
					Position = position,

					Color = new Color(255, 255, 255),
					Intensity = 1.0f,
					Range = 100,
				}
			};

			this.entities.Add(light);
			this.entityLights.Add(light);
			// Registering with krypton.LightsDynamic needs krypton, so InitializeKrypton must have
			// run first.
			this.krypton.LightsDynamic.Add(light.light);

			return light;
		}

		/// <summary>
		/// The spawn starts open to Team.Everyone and takes the given mode, which may differ from
		/// the world's own mode field.
		/// </summary>
		public IEntity NewEntitySpawn(Vector2 position, GameMode mode) {
			EntitySpawn spawn = new EntitySpawn() {
				Name = this.EntityValidName("", "spawn"),
				Position = position,

				Team = Team.Everyone,
				mode = mode
			};

			this.entities.Add(spawn);
			this.entitySpawns.Add(spawn);

			return spawn;
		}

		public IEntity NewEntityStation(Vector2 position) {
			EntityStation station = new EntityStation() {
				Name = this.EntityValidName("", "station"),
				Position = position
			};

			this.entities.Add(station);
			this.entityStations.Add(station);

			return station;
		}

		/// <summary>
		/// Capture points start with radius 150, letter "L" and location text "Location". Reactors
		/// below get radius 64 instead.
		/// </summary>
		public IEntity NewEntityCapture(Vector2 position) {
			EntityCapture capture = new EntityCapture() {
				name = this.EntityValidName("", "capture"),

				position = position,
				Radius = 150,

				Letter = "L",
				Location = "Location",
				Team = Team.Everyone
			};

			this.entities.Add(capture);
			this.entityCaptures.Add(capture);

			return capture;
		}

		public IEntity NewEntityReactor(Vector2 position) {
			EntityReactor reactor = new EntityReactor() {
				name = this.EntityValidName("", "reactor"),

				position = position,
				Radius = 64,

				Letter = "L",
				Location = "Location"
			};

			this.entities.Add(reactor);
			this.entityReactors.Add(reactor);

			return reactor;
		}

		/// <summary>
		/// Flags start on Team.TeamA.
		/// </summary>
		public IEntity NewEntityFlag(Vector2 position) {
			EntityFlag flag = new EntityFlag() {
				name = this.EntityValidName("", "flag"),

				Position = position,

				Team = Team.TeamA
			};

			this.entities.Add(flag);
			this.entityFlags.Add(flag);

			return flag;
		}

		#endregion Map Entities

		#region Lights Manipulation

		/// <summary>
		/// Gives every light the shared textureLight from InitializeKrypton and then collects its
		/// Light2D, so this must run after InitializeKrypton. The result follows entityLights
		/// order.
		/// </summary>
		public List<ILight2D> ReturnLights() {
			List<ILight2D> lights = new List<ILight2D>();

			foreach(EntityLight e in this.entityLights) {
				e.Texture = this.textureLight;
				lights.Add(e.light);
			}

			return lights;
		}

		/// <summary>
		/// Unions the sections of the given chunks, and the HashSet drops the copies of a section
		/// that spans several chunks. The six ReturnChunk... methods below work the same way on
		/// their own lists.
		/// </summary>
		public HashSet<EntitySection> ReturnChunkSections(HashSet<WorldChunk> chunks) {
			HashSet<EntitySection> entities = new HashSet<EntitySection>();
			foreach(WorldChunk chunk in chunks) {
				foreach(EntitySection entity in chunk.entitySections) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<EntityLight> ReturnChunkLights(HashSet<WorldChunk> chunks) {
			HashSet<EntityLight> entities = new HashSet<EntityLight>();
			foreach(WorldChunk chunk in chunks) {
				foreach(EntityLight entity in chunk.entityLights) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<EntitySpawn> ReturnChunkSpawns(HashSet<WorldChunk> chunks) {
			HashSet<EntitySpawn> entities = new HashSet<EntitySpawn>();
			foreach(WorldChunk chunk in chunks) {
				foreach(EntitySpawn entity in chunk.entitySpawns) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<EntityStation> ReturnChunkStations(HashSet<WorldChunk> chunks) {
			HashSet<EntityStation> entities = new HashSet<EntityStation>();
			foreach(WorldChunk chunk in chunks) {
				foreach(EntityStation entity in chunk.entityStations) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<EntityCapture> ReturnChunkCaptures(HashSet<WorldChunk> chunks) {
			HashSet<EntityCapture> entities = new HashSet<EntityCapture>();
			foreach(WorldChunk chunk in chunks) {
				foreach(EntityCapture entity in chunk.entityCaptures) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<EntityReactor> ReturnChunkReactors(HashSet<WorldChunk> chunks) {
			HashSet<EntityReactor> entities = new HashSet<EntityReactor>();
			foreach(WorldChunk chunk in chunks) {
				foreach(EntityReactor entity in chunk.entityReactors) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<EntityFlag> ReturnChunkFlags(HashSet<WorldChunk> chunks) {
			HashSet<EntityFlag> entities = new HashSet<EntityFlag>();
			foreach(WorldChunk chunk in chunks) {
				foreach(EntityFlag entity in chunk.entityFlags) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		/// <summary>
		/// Sets up Krypton with the world's ambient colour, so ambient must already be loaded by
		/// Initialize. It also builds the 512-pixel point light texture that ReturnLights hands to
		/// every light.
		/// </summary>
		public void InitializeKrypton(GraphicsDevice device, Effect effect) {
			this.krypton = new KryptonEngine();
			this.krypton.SpriteBatchCompatablityEnabled = true;
			this.krypton.CullMode = CullMode.CullClockwiseFace;
			this.krypton.Bluriness = 6.0f;
			this.krypton.Initialize(device);
			this.krypton.LoadContent(effect);
			this.krypton.AmbientColor = this.ambient;

			this.textureLight = LightTextureBuilder.CreatePointLight(device, 512);
		}

		/// <summary>
		/// Runs only when lighting is on and prerendered is true. It renders a lightmap for each
		/// chunk in the current range that PrerenderChunk flagged, using a copy of all Krypton
		/// hulls.
		/// </summary>
		public void LightsDrawPrerender(GraphicsDevice device, bool prerendered = false) {
			if(!this.kryptonDraw || !prerendered) return;

			HashSet<ShadowHull> hulls = new HashSet<ShadowHull>(this.krypton.Hulls);
			foreach(WorldChunk chunk in this.ReturnChunks(minChunkX, minChunkY, maxChunkX, maxChunkY)) {
				if(chunk.prerenderLightmapNeeded) chunk.PrerenderLightmap(device, this.krypton, hulls);
			}
		}

		/// <summary>
		/// Starts the lighting pass, and LightsDrawEnd must follow once the scene is drawn. Without
		/// prerendering, Krypton builds the lightmap itself from the hulls in the widened chunk
		/// range. With prerendering, the per-chunk lightmaps are first pasted into krypton.LightMap
		/// over an ambient clear, and LightMapPrepare is then called with false instead of true.
		/// </summary>
		public void LightsDrawBegin(GraphicsDevice device, SpriteBatch batch, Camera camera, bool prerendered = false) {
			if(!this.kryptonDraw) return;

			// With minChunkX at 0 the range starts at -2. ReturnChunks drops indices outside the
			// grid, so no clamping is needed here.
			HashSet<ShadowHull> hulls = this.ReturnShadowHulls(this.ReturnChunks(minChunkX - LIGHTING_CHUNK_OFFSET, minChunkY - LIGHTING_CHUNK_OFFSET, maxChunkX + LIGHTING_CHUNK_OFFSET, maxChunkY + LIGHTING_CHUNK_OFFSET));

			device.SamplerStates[0] = SamplerState.PointClamp;
			this.krypton.Matrix = camera.Matrix;

			if(!prerendered) {
				this.krypton.LightMapPrepare(camera.Bounds, hulls, true);
				return;
			}

			// The current render targets are saved here and restored after the paste, so the
			// caller's target survives.
			RenderTargetBinding[] bindings = device.GetRenderTargets();
			device.SetRenderTarget(this.krypton.LightMap);
			device.Clear(ClearOptions.Target | ClearOptions.Stencil, this.krypton.AmbientColor, 0.0f, 1);

			batch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, camera.Matrix);

			Color color = Color.White;
			for(int y = minChunkY;y < maxChunkY;y++) {
				for(int x = minChunkX;x < maxChunkX;x++) {
					WorldChunk chunk = this.chunks[x, y];
					batch.Draw(chunk.prerenderLightmap, chunk.rectangle, chunk.rectangleSprite, color);
				}
			}

			batch.End();
			device.SetRenderTargets(bindings);

			this.krypton.LightMapPrepare(camera.Bounds, hulls, false);
		}

		/// <summary>
		/// Composites the lightmap prepared by LightsDrawBegin over everything drawn since.
		/// </summary>
		public void LightsDrawEnd() {
			if(!this.kryptonDraw) return;

			this.krypton.Draw();
		}

		/// <summary>
		/// Draws wireframe outlines with the DebugDraw technique: all Krypton hulls when hulls is
		/// true, and light bounds when lights is true. Passing onlyLights limits the light outlines
		/// to those lights; otherwise both dynamic and static lights are outlined. Nothing is drawn
		/// when both flags are false.
		/// </summary>
		public void LightsDrawDebug(GraphicsDevice device, bool lights = false, bool hulls = false, params Light2D[] onlyLights) {
			if(!this.kryptonDraw) return;

			if(!lights && !hulls) {
				return;
			}

			this.krypton.RenderHelper.Effect.CurrentTechnique = this.krypton.RenderHelper.Effect.Techniques["DebugDraw"];
			device.RasterizerState = new RasterizerState() { CullMode = CullMode.None, FillMode = FillMode.WireFrame };

			if(hulls) {
				this.krypton.RenderHelper.ClearHullArrays();
				foreach(ShadowHull shadowHull in this.krypton.Hulls) {
					this.krypton.RenderHelper.BufferAddShadowHull(shadowHull);
				}

				foreach(EffectPass pass in this.krypton.RenderHelper.Effect.CurrentTechnique.Passes) {
					pass.Apply();
					this.krypton.RenderHelper.BufferDraw();
				}
			}

			if(lights) {
				this.krypton.RenderHelper.ClearHullArrays();
				if(onlyLights != null && onlyLights.Length > 0) {
					foreach(Light2D onlyLight in onlyLights) {
						this.krypton.RenderHelper.BufferAddBoundOutline(onlyLight.Bounds);
					}
				} else {
					foreach(Light2D light in this.krypton.LightsDynamic) {
						this.krypton.RenderHelper.BufferAddBoundOutline(light.Bounds);
					}

					foreach(Light2D light in this.krypton.LightsStatic) {
						this.krypton.RenderHelper.BufferAddBoundOutline(light.Bounds);
					}
				}

				foreach(EffectPass pass in this.krypton.RenderHelper.Effect.CurrentTechnique.Passes) {
					pass.Apply();
					this.krypton.RenderHelper.BufferDraw();
				}
			}
		}

		#endregion Lights Manipulation

		#region Hull Manipulation

		/// <summary>
		/// Turns the rectHulls of every chunk into shadow hulls. It reads rectHulls, so it must run
		/// before ClearShadowHulls, which empties them.
		/// </summary>
		public List<ShadowHull> CreateShadowHulls() {
			HashSet<Rectangle> rects = this.ReturnRectHulls();
			return this.CreateShadowHulls(rects);
		}

		/// <summary>
		/// Each rectangle becomes one hull centred on it, for example (64, 0) sized 128 by 32 gives
		/// a hull at (128, 16). The same hull object is added to every chunk the rectangle
		/// overlaps, which is why the ReturnShadowHulls overloads collect into a HashSet. The
		/// returned list is not added to krypton.Hulls here.
		/// </summary>
		public List<ShadowHull> CreateShadowHulls(HashSet<Rectangle> rects) {
			List<ShadowHull> hulls = new List<ShadowHull>();

			foreach(Rectangle rect in rects) {

				ShadowHull hull = ShadowHull.CreateRectangle(new Vector2(rect.Width, rect.Height));
				hull.Position.X = rect.Center.X;
				hull.Position.Y = rect.Center.Y;

				hulls.Add(hull);
				foreach(WorldChunk chunk in this.ReturnChunks(rect)) {
					chunk.shadowHulls.Add(hull);
				}
			}

			return hulls;
		}

		public HashSet<ShadowHull> ReturnShadowHulls() {
			HashSet<ShadowHull> hulls = new HashSet<ShadowHull>();
			foreach(WorldChunk chunk in this.chunks) {
				foreach(ShadowHull hull in chunk.shadowHulls) {
					hulls.Add(hull);
				}
			}

			return hulls;
		}

		public HashSet<ShadowHull> ReturnShadowHulls(HashSet<WorldChunk> chunks) {
			HashSet<ShadowHull> hulls = new HashSet<ShadowHull>();
			foreach(WorldChunk chunk in chunks) {
				foreach(ShadowHull hull in chunk.shadowHulls) {
					hulls.Add(hull);
				}
			}

			return hulls;
		}

		/// <summary>
		/// Empties the hull rectangles and shadow hulls of every chunk, plus Krypton's own hull
		/// list. The rectWalls lists are left untouched.
		/// </summary>
		public void ClearShadowHulls() {
			foreach(WorldChunk chunk in this.chunks) {
				chunk.rectHulls.Clear();
				chunk.shadowHulls.Clear();
			}
			this.krypton.Hulls.Clear();
		}

		#endregion Shadow Hull Manipulation

		#region Xml Parsing

		/// <summary>
		/// Fills tile texture and index from the tiles element. Each child of tiles is one layer,
		/// each of its children one line, and each grandchild one tile with id and tx attributes.
		/// cols steps along a line and rows counts lines, and each is split into a chunk index and
		/// a tile index inside that chunk. With chunkTiles 10, cols 23 and rows 4 go to chunks[2,
		/// 0] at tiles[3, 4].
		/// </summary>
		public void XmlLoadTiles() {
			XmlElement tiles = doc["world"]["tiles"];

			int layer = 0, rows = 0, cols = 0;
			foreach(XmlNode e in tiles.ChildNodes) {
				foreach(XmlNode c in e.ChildNodes) {
					foreach(XmlNode r in c.ChildNodes) {
						// Both attributes must exist and parse as bytes, otherwise the load
						// throws.
						byte index = byte.Parse(r.Attributes["id"].Value, Constants.NumberCulture);
						byte texture = byte.Parse(r.Attributes["tx"].Value, Constants.NumberCulture);

						int chunkRow = cols / this.chunkTiles;
						int chunkCol = rows / this.chunkTiles;

						int tileRow = cols - (this.chunkTiles * chunkRow);
						int tileCol = rows - (this.chunkTiles * chunkCol);

						WorldTile tile = this.chunks[chunkRow, chunkCol].layers[layer].tiles[tileRow, tileCol];
						tile.texture = texture;
						tile.index = index;
						// The sprite source position is stored on the tile here, and Draw reads it
						// directly.
						tile.positionSprite = this.set.ReturnSpritePosition(texture, index);

						cols++;
					}

					// Each new line resets the position along it, and each new layer resets both
					// counters below.
					cols = 0;
					rows++;
				}

				layer++;
				cols = 0;
				rows = 0;
			}
		}

		/// <summary>
		/// Reads rectangles from the children of the named world element, given in tiles and scaled
		/// to pixels. For example, x 3, y 2, w 4, h 1 becomes (96, 64, 128, 32). Identical
		/// rectangles collapse into one in the HashSet.
		/// </summary>
		public HashSet<Rectangle> XmlLoadBlockers(string nodetype) {
			HashSet<Rectangle> walls = new HashSet<Rectangle>();

			foreach(XmlNode e in doc["world"][nodetype].ChildNodes) {
				int x = int.Parse(e.Attributes["x"].Value, Constants.NumberCulture) * TILE_SIZE;
				int y = int.Parse(e.Attributes["y"].Value, Constants.NumberCulture) * TILE_SIZE;
				int w = int.Parse(e.Attributes["w"].Value, Constants.NumberCulture) * TILE_SIZE;
				int h = int.Parse(e.Attributes["h"].Value, Constants.NumberCulture) * TILE_SIZE;

				walls.Add(new Rectangle(x, y, w, h));
			}

			return walls;
		}

		/// <summary>
		/// Adds one entity per child of world/entities, chosen by its type attribute, and skips
		/// unknown types. With createLists true, the typed lists and chunk links are rebuilt
		/// afterwards, which needs the chunk grid from Initialize.
		/// </summary>
		public void XmlLoadEntities(bool createLists = true) {
			foreach(XmlNode node in doc["world"]["entities"].ChildNodes) {
				switch(node.Attributes["type"].Value) {
					case "section":
						if(!this.importSections) break;
						this.XmlLoadEntitySection(node);
						break;
					case "light":
						if(!this.importLights) break;
						this.XmlLoadEntityLight(node);
						break;
					case "spawn":
						if(!this.importSpawns) break;
						this.XmlLoadEntitySpawn(node);
						break;
					case "station":
						if(!this.importStations) break;
						this.XmlLoadEntityStation(node);
						break;
					case "capture":
						if(!this.importCaptures) break;
						this.XmlLoadEntityCapture(node);
						break;
					case "reactor":
					// A base node is read as a reactor as well.
					case "base":
						if(!this.importReactors) break;
						this.XmlLoadEntityReactor(node);
						break;
					case "flag":
						if(!this.importFlags) break;
						this.XmlLoadEntityFlag(node);
						break;
				}
			}

			if(createLists) {
				this.CreateSectionList();
				this.CreateLightList();
				this.CreateSpawnList();
				this.CreateStationList();
				this.CreateCaptureList();
				this.CreateReactorList();
				this.CreateFlagList();
			}
		}

		/// <summary>
		/// Each XmlLoadEntity... method reads the node into a new entity and renames it if an
		/// entity already in the list has that name, ignoring case. These methods add only to
		/// entities; the typed lists come from the Create...List methods.
		/// </summary>
		public void XmlLoadEntitySection(XmlNode node) {
			EntitySection section = new EntitySection();
			section.Read(node);
			section.Name = this.EntityValidName(section.Name);
			this.entities.Add(section);
		}

		public void XmlLoadEntityLight(XmlNode node) {
			EntityLight light = new EntityLight();
			light.Read(node);
			light.Name = this.EntityValidName(light.Name);
			this.entities.Add(light);
		}

		public void XmlLoadEntitySpawn(XmlNode node) {
			EntitySpawn spawn = new EntitySpawn();
			// The spawn takes the world's current mode, which Initialize sets before entities are
			// loaded.
			spawn.mode = mode;
			spawn.Read(node);
			spawn.Name = this.EntityValidName(spawn.Name);
			this.entities.Add(spawn);
		}

		public void XmlLoadEntityStation(XmlNode node) {
			EntityStation station = new EntityStation();
			station.Read(node);
			station.Name = this.EntityValidName(station.Name);
			this.entities.Add(station);
		}

		public void XmlLoadEntityCapture(XmlNode node) {
			EntityCapture capture = new EntityCapture();
			capture.Read(node);
			capture.Name = this.EntityValidName(capture.Name);
			this.entities.Add(capture);
		}

		public void XmlLoadEntityReactor(XmlNode node) {
			EntityReactor reactor = new EntityReactor();
			reactor.Read(node);
			reactor.Name = this.EntityValidName(reactor.Name);
			this.entities.Add(reactor);
		}

		public void XmlLoadEntityFlag(XmlNode node) {
			EntityFlag flag = new EntityFlag();
			flag.Read(node);
			flag.Name = this.EntityValidName(flag.Name);
			this.entities.Add(flag);
		}

		/// <summary>
		/// Compares lowercased names against every entity, so names differing only in case count as
		/// the same.
		/// </summary>
		public bool EntityNameExists(string name) {
			return this.entities.FindIndex(item => {
				return item.Name.ToLower() == name.ToLower();
			}) > -1;
		}

		/// <summary>
		/// Returns a name that no entity has, comparing case-insensitively. When type is given,
		/// name is ignored and numbering starts at 0: type light gives light0, or light1 if light0
		/// is taken. Without type, the trimmed name is kept if free; if Door is taken, the result
		/// is Door1, then Door2.
		/// </summary>
		public string EntityValidName(string name, string type = "") {
			int index = 0;
			string valid = type != "" ? type.Trim() : name.Trim(), result = valid;

			if(type != "") result += index.ToString();

			while(this.entities.FindIndex(item => {
				return item.Name.ToLower() == result.ToLower();
			}) > -1) {
				index++;
				result = valid + index.ToString();
			}

			return result;
		}

		#endregion Xml Parsing

		#region Initializing

		/// <summary>
		/// Sets up an empty world from arguments instead of a file. No document is loaded and
		/// ambient keeps its default value, so the XmlLoad... methods cannot follow this overload.
		/// </summary>
		public void Initialize(string basePath, string name, string set, int length, byte layers, GameMode mode, string author) {
			this.entities = new List<IEntity>();

			this.name = name;
			this.mode = mode;
			this.set = new WorldSet(set, basePath);
			this.size = length * TILE_SIZE;
			this.length = length;
			this.layers = layers;

			this.author = author;
			this.script = new StringBuilder();

			this.InitializeChunks();
		}

		/// <summary>
		/// Loads world properties from a map file and builds the empty chunk grid; tiles and
		/// entities are loaded afterwards through XmlLoadTiles and XmlLoadEntities. A missing map
		/// file or texture set sets fileError and throws.
		/// </summary>
		public void Initialize(string mapFile) {
			this.entities = new List<IEntity>();

			this.path = mapFile;
			this.file = Path.GetFileName(mapFile);

			if(!File.Exists(this.path)) {
				this.fileError = FileStatus.MissingMap;
				throw new Exception("The map \"" + Path.GetFileNameWithoutExtension(this.path) + "\" could not be found");
			}

			this.hash = ConvertHash.CheckFile(this.path);

			string basePath;
			// The file is copied line by line into one string, so the same text can be tried twice
			// below.
			using(StringWriter writer = new StringWriter()) {
				using(FileStream readFile = new FileStream(mapFile, FileMode.Open, FileAccess.Read)) {
					using(StreamReader reader = new StreamReader(readFile)) {
						while(!reader.EndOfStream) writer.WriteLine(reader.ReadLine());
					}
				}

				// The text is first parsed as plain XML. If that throws for any reason, it is
				// decrypted with Crypto.DecryptStringAES and parsed again, and a failure there
				// propagates to the caller. XmlResolver is null both times, so external resources
				// named in the document are not fetched.
				try {
					this.doc = new XmlDocument();
					this.doc.XmlResolver = null;
					this.doc.LoadXml(writer.GetStringBuilder().ToString());
				} catch {
					this.doc = new XmlDocument();
					this.doc.XmlResolver = null;
					this.doc.LoadXml(Crypto.DecryptStringAES(writer.GetStringBuilder().ToString(), "MAP_ENCRYPTION_KEY"));
				}
			}

			// The set path is resolved from the folder above the map's own folder: for a map
			// inside a folder named maps, basePath is the folder that contains maps.
			basePath = Path.GetFullPath(Path.Combine(new FileInfo(mapFile).Directory.FullName, ".." + Path.DirectorySeparatorChar));

			this.set = new WorldSet(this.doc["world"]["set"].InnerText, basePath);
			if(this.set.error) {
				this.fileError = FileStatus.MissingSet;
				throw new Exception("The texture set \"" + this.set.name + "\" is missing or corrupt");
			}

			// Each channel must parse as a byte, so values above 255 throw.
			this.ambient = new Color(
				(int)byte.Parse(this.doc["world"]["ambient"]["r"].InnerText, Constants.NumberCulture),
				(int)byte.Parse(this.doc["world"]["ambient"]["g"].InnerText, Constants.NumberCulture),
				(int)byte.Parse(this.doc["world"]["ambient"]["b"].InnerText, Constants.NumberCulture),
				(int)byte.Parse(this.doc["world"]["ambient"]["a"].InnerText, Constants.NumberCulture)
			);

			this.name = this.doc["world"]["name"].InnerText;
			this.mode = (GameMode)byte.Parse(this.doc["world"]["mode"].InnerText, Constants.NumberCulture);
			// length is parsed as a short, so a side above 32767 tiles throws.
			this.length = short.Parse(this.doc["world"]["length"].InnerText, Constants.NumberCulture);
			this.layers = byte.Parse(this.doc["world"]["layers"].InnerText, Constants.NumberCulture);
			this.script = new StringBuilder(this.doc["world"]["script"].InnerText);
			this.author = this.doc["world"]["author"].InnerText;

			this.size = this.length * TILE_SIZE;

			this.InitializeChunks();
		}

		/// <summary>
		/// Builds the chunk grid from size, which an Initialize overload must have set. The camera
		/// starts at the map centre with zoom 0.5. For a 100-tile map, size is 3200 and
		/// CalculateChunkSize picks 320, giving 10 by 10 chunks of 10 by 10 tiles each.
		/// </summary>
		public void InitializeChunks() {
			this.cameraStartPosition = new Vector2(this.size / 2);
			this.cameraStartZoom = 0.5f;

			this.chunkSize = this.CalculateChunkSize(this.size);
			this.chunkRows = this.size / this.chunkSize;
			this.chunkTiles = this.chunkSize / TILE_SIZE;
			this.chunkWorldRect = new Rectangle(0, 0, this.size, this.size);
			this.chunkRenderRect = Rectangle.Empty;

			this.chunks = new WorldChunk[this.chunkRows, this.chunkRows];
			for(int y = 0; y < this.chunkRows; y++) {
				for(int x = 0; x < this.chunkRows; x++) {
					this.chunks[x, y] = new WorldChunk(x, y, this.chunkSize, this.layers);
				}
			}
		}

		/// <summary>
		/// Returns the first entry of WORLD_CHUNK_SIZES that divides size exactly; the list falls
		/// in order, so the largest such size wins. For 3200, every entry from 512 down to 352
		/// fails and 320 matches. If no entry divides size, the whole map becomes one chunk.
		/// </summary>
		public int CalculateChunkSize(int size) {
			foreach(int width in WORLD_CHUNK_SIZES) {
				if((size / width) * width == size) return width;
			}

			return size;
		}

		/// <summary>
		/// A 1280-pixel view at zoom 0.5 with 320-pixel chunks gives 1280 / 0.5 / 320 = 8. The
		/// result is truncated.
		/// </summary>
		public void CalculateChunkBounds(float width, float height, float zoom) {
			this.screenChunksX = (int)(width / zoom / this.chunkSize);
			this.screenChunksY = (int)(height / zoom / this.chunkSize);
		}

		/// <summary>
		/// Centres the chunk range on position, widens it by one chunk before and two after, and
		/// clamps it to the grid. With chunkSize 320, screenChunksX 4 and X 1600: 1600 / 320 - 2 =
		/// 3, so minChunkX is 2 and maxChunkX is 9. chunkRenderRect then starts at X 640 with width
		/// 2240.
		/// </summary>
		public void Update(Vector2 position) {
			float cameraChunkX = position.X / this.chunkSize - this.screenChunksX / 2;
			float cameraChunkY = position.Y / this.chunkSize - this.screenChunksY / 2;

			this.minChunkX = (int)MathHelper.Clamp(cameraChunkX - 1, 0, this.chunkRows);
			this.minChunkY = (int)MathHelper.Clamp(cameraChunkY - 1, 0, this.chunkRows);
			this.maxChunkX = (int)MathHelper.Clamp(cameraChunkX + this.screenChunksX + 2, 0, this.chunkRows);
			this.maxChunkY = (int)MathHelper.Clamp(cameraChunkY + this.screenChunksY + 2, 0, this.chunkRows);

			this.chunkRenderRect.X = this.minChunkX * this.chunkSize;
			this.chunkRenderRect.Y = this.minChunkY * this.chunkSize;
			this.chunkRenderRect.Width = (this.maxChunkX - this.minChunkX) * this.chunkSize;
			this.chunkRenderRect.Height = (this.maxChunkY - this.minChunkY) * this.chunkSize;
		}

		/// <summary>
		/// Draws one layer of the chunks in Update's range, with max exclusive. With prerender
		/// true, each chunk is one draw of its cached layer texture, so PrerenderChunk must have
		/// filled it. Otherwise every tile is drawn from its set texture.
		/// </summary>
		public void Draw(SpriteBatch batch, byte layer = 0, bool prerender = true) {
			for(int y = this.minChunkY; y < this.maxChunkY; y++) {
				for(int x = this.minChunkX; x < this.maxChunkX; x++) {
					WorldChunk chunk = this.chunks[x, y];
					WorldChunkLayer chunkLayer = chunk.layers[layer];

					if(prerender) {
						batch.Draw(chunkLayer.prerender, chunk.rectangle, chunk.color);
						continue;
					}

					foreach(WorldTile tile in chunkLayer.tiles) {
						batch.Draw(this.set.textures[tile.texture].texture, tile.positionWorld, tile.positionSprite, tile.color);
					}
				}
			}
		}

		/// <summary>
		/// Tints each chunk in range at 30 percent opacity: white where it meets current, green
		/// otherwise.
		/// </summary>
		public void DrawDebug(SpriteBatch batch, Texture2D blank, BoundingRect current) {
			for(int y = this.minChunkY; y < this.maxChunkY; y++) {
				for(int x = this.minChunkX; x < this.maxChunkX; x++) {
					WorldChunk chunk = this.chunks[x, y];
					Color color = (current.Intersects(chunk.rectangle) ? Color.White : Color.Green) * 0.3f;
					batch.Draw(blank, chunk.rectangleDebug, color);
				}
			}
		}

		#endregion Initializing

		#region Pre Rendering

		public void PrerenderChunks(GraphicsDevice device, SpriteBatch batch) {
			foreach(WorldChunk chunk in this.chunks) {
				this.PrerenderChunk(device, batch, chunk);
			}
		}

		public void PrerenderChunks(GraphicsDevice device, SpriteBatch batch, HashSet<WorldChunk> chunks) {
			foreach(WorldChunk chunk in chunks) {
				this.PrerenderChunk(device, batch, chunk);
			}
		}

		/// <summary>
		/// Both bounds are inclusive and index chunks directly, so all four must lie within the
		/// grid.
		/// </summary>
		public void PrerenderChunks(GraphicsDevice device, SpriteBatch batch, int minChunkX, int minChunkY, int maxChunkX, int maxChunkY) {
			for(int y = minChunkY; y <= maxChunkY; y++) {
				for(int x = minChunkX; x <= maxChunkX; x++) {
					this.PrerenderChunk(device, batch, this.chunks[x, y]);
				}
			}
		}

		/// <summary>
		/// Renders every layer into its cached texture for Draw, then marks the chunk so the next
		/// LightsDrawPrerender rebuilds its lightmap.
		/// </summary>
		public void PrerenderChunk(GraphicsDevice device, SpriteBatch batch, WorldChunk chunk) {
			for(byte l = 0; l < this.layers; l++) {
				chunk.layers[l].Prerender(device, batch, this.set, this.chunkSize);
			}
			chunk.prerenderLightmapNeeded = true;
		}

		public void PrerenderChunksMinimap(GraphicsDevice device, SpriteBatch batch, Texture2D texture) {
			foreach(WorldChunk chunk in this.chunks) {
				chunk.PrerenderMinimap(device, batch, texture);
			}
		}

		#endregion Pre Rendering

		#region Getting Chunks

		/// <summary>
		/// Passes chunkRows as max. The inclusive loop goes one past the grid, and the bounds check
		/// in the last overload drops that extra row and column.
		/// </summary>
		public HashSet<WorldChunk> ReturnChunks() {
			return this.ReturnChunks(0, 0, this.chunkRows, this.chunkRows);
		}

		public HashSet<WorldChunk> ReturnChunks(Rectangle rect) {
			return this.ReturnChunks(BoundingRect.FromRectangle(rect));
		}

		/// <summary>
		/// Divides pixel edges by chunkSize to get chunk indices. With chunkSize 320, a rectangle
		/// from X 300 to 640 yields columns 0 through 2.
		/// </summary>
		public HashSet<WorldChunk> ReturnChunks(BoundingRect rect) {
			return this.ReturnChunks((int)(rect.Left / this.chunkSize), (int)(rect.Top / this.chunkSize), (int)(rect.Right / this.chunkSize), (int)(rect.Bottom / this.chunkSize));
		}

		/// <summary>
		/// Both bounds are inclusive and indices outside the grid are skipped, so callers may pass
		/// out-of-range bounds.
		/// </summary>
		public HashSet<WorldChunk> ReturnChunks(int minChunkX, int minChunkY, int maxChunkX, int maxChunkY) {
			HashSet<WorldChunk> relevant = new HashSet<WorldChunk>();
			for(int y = minChunkY; y <= maxChunkY; y++) {
				for(int x = minChunkX; x <= maxChunkX; x++) {
					if(x > -1 && y > -1 && x < this.chunkRows && y < this.chunkRows) {
						relevant.Add(this.chunks[x, y]);
					}
				}
			}

			return relevant;
		}

		/// <summary>
		/// Passes chunkRows - 1 because the other overload's inclusive loop does no bounds check.
		/// </summary>
		public WorldTile[,] ReturnTiles(byte layer) {
			return this.ReturnTiles(layer, 0, 0, this.chunkRows - 1, this.chunkRows - 1);
		}

		/// <summary>
		/// Copies one layer's chunk tile arrays into a single length by length array in map tile
		/// coordinates; chunks outside the range leave default entries. With chunkTiles 10, tile
		/// (3, 4) of chunk (2, 1) lands at (23, 14).
		/// </summary>
		public WorldTile[,] ReturnTiles(byte layer, int minChunkX, int minChunkY, int maxChunkX, int maxChunkY) {
			WorldTile[,] tiles = new WorldTile[this.length, this.length];

			for(int y = minChunkY; y <= maxChunkY; y++) {
				for(int x = minChunkX; x <= maxChunkX; x++) {
					for(int TileY = 0; TileY < this.chunkTiles; TileY++) {
						for(int TileX = 0; TileX < this.chunkTiles; TileX++) {
							int tileX = TileX + (x * this.chunkTiles), tileY = TileY + (y * this.chunkTiles);
							tiles[tileX, tileY] = this.chunks[x, y].layers[layer].tiles[TileX, TileY];
						}
					}
				}
			}

			return tiles;
		}

		#endregion Getting Chunks

		#region Getting Hulls

		/// <summary>
		/// Unions the rectWalls of all chunks, and the HashSet drops rectangles repeated across
		/// chunks. The next three methods do the same for a subset of chunks or for rectHulls.
		/// </summary>
		public HashSet<Rectangle> ReturnRectWalls() {
			HashSet<Rectangle> entities = new HashSet<Rectangle>();
			foreach(WorldChunk chunk in this.chunks) {
				foreach(Rectangle entity in chunk.rectWalls) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<Rectangle> ReturnRectWalls(HashSet<WorldChunk> chunks) {
			HashSet<Rectangle> entities = new HashSet<Rectangle>();
			foreach(WorldChunk chunk in chunks) {
				foreach(Rectangle entity in chunk.rectWalls) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<Rectangle> ReturnRectHulls() {
			HashSet<Rectangle> entities = new HashSet<Rectangle>();
			foreach(WorldChunk chunk in this.chunks) {
				foreach(Rectangle entity in chunk.rectHulls) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		public HashSet<Rectangle> ReturnRectHulls(HashSet<WorldChunk> chunks) {
			HashSet<Rectangle> entities = new HashSet<Rectangle>();
			foreach(WorldChunk chunk in chunks) {
				foreach(Rectangle entity in chunk.rectHulls) {
					entities.Add(entity);
				}
			}

			return entities;
		}

		#endregion Getting Hulls

		#region Network Methods

		/// <summary>
		/// Chunks hold player indices as bytes. Clearing them all before the RegisterPlayer calls
		/// rebuilds the mapping from scratch.
		/// </summary>
		public void ClearChunkPlayers() {
			foreach(WorldChunk chunk in this.chunks) {
				chunk.players.Clear();
			}
		}

		/// <summary>
		/// Adds index to each given chunk, so a player spanning several chunks is listed in all of
		/// them.
		/// </summary>
		public void RegisterPlayer(HashSet<WorldChunk> chunks, byte index) {
			foreach(WorldChunk chunk in chunks) {
				chunk.players.Add(index);
			}
		}

		/// <summary>
		/// Unions the player indices of the given chunks, keeping each index once.
		/// </summary>
		public HashSet<byte> ReturnChunkPlayers(HashSet<WorldChunk> chunks) {
			HashSet<byte> players = new HashSet<byte>();
			foreach(WorldChunk chunk in chunks) {
				foreach(byte player in chunk.players) {
					players.Add(player);
				}
			}

			return players;
		}

		#endregion Network Methods

		#region Generators

		/// <summary>
		/// A 1 by 1 white texture that can be stretched and tinted to draw solid rectangles.
		/// </summary>
		public static Texture2D GenerateBlankTexture(GraphicsDevice device) {
			Texture2D texture = new Texture2D(device, 1, 1);
			texture.SetData(new Color[] { Color.White });
			return texture;
		}

		/// <summary>
		/// Builds a 32 by 32 two-colour checkerboard with one pixel per square. It then draws it at
		/// scale 32, half opacity and point sampling into a 512 by 512 render target cleared to
		/// transparent. The render target is returned as the texture, and the device target is
		/// reset to the back buffer.
		/// </summary>
		public static Texture2D GenerateMissingTexture(GraphicsDevice device) {
			Color color1 = new Color(255, 0, 208), color2 = new Color(122, 0, 99);
			Texture2D small = new Texture2D(device, 32, 32);
			Color[] data = new Color[32 * 32];

			for(int y = 0; y < 32; ++y) {
				// Odd rows shift the pattern by one pixel: on even rows odd x gets color2, and on
				// odd rows even x does.
				bool row = ((y % 2) == 0);
				for(int x = 0; x < 32; ++x) {
					bool tile = ((row) ? ((x % 2) != 0) : ((x % 2) == 0));
					data[y * 32 + x] = ((tile) ? color2 : color1);
				}
			}
			small.SetData(data);

			RenderTarget2D result = new RenderTarget2D(device, 16 * 32, 16 * 32);
			using(SpriteBatch resample = new SpriteBatch(device)) {
				device.SetRenderTarget(result);
				device.Clear(Color.Transparent);
				resample.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
				resample.Draw(small, Vector2.Zero, null, Color.White * 0.5f, 0.0f, Vector2.Zero, 32, SpriteEffects.None, 1.0f);
				resample.End();
				device.SetRenderTarget(null);
			}

			return result;
		}

		#endregion Generators

		/// <summary>
		/// Map metadata. Initialize(string) fills all five; the other overload fills only author
		/// and name.
		/// </summary>
		public string author = string.Empty, file = string.Empty, name = string.Empty, path = string.Empty, hash = string.Empty;
		/// <summary>
		/// Candidate chunk sides in pixels, largest first. All are multiples of TILE_SIZE, so
		/// chunkTiles comes out whole.
		/// </summary>
		public int[] WORLD_CHUNK_SIZES = new int[] { 512, 480, 448, 416, 384, 352, 320, 288, 256, 224, 192, 160, 128, 96 };
	}
}
