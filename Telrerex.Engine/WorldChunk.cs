/*
 * A square section of the world. It holds its tile layers, wall and hull rectangles, shadow hulls,
 * the sets of entities placed in it, and the ids of players inside it. It can render two cached
 * textures of itself. The minimap texture is drawn from the wall rectangles at one eighth scale.
 * The lightmap is produced by the Krypton engine for the chunk's bounds. Each prerender releases
 * the texture it replaces and leaves the device drawing to the back buffer again.
 */
namespace Telrerex.Engine {

	using System.Collections.Generic;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework;
	using Krypton.Common;
	using Krypton;
	using Krypton.Lights;

	public class WorldChunk {
		public WorldChunkLayer[] layers;
		public Rectangle rectangle;
		public Rectangle rectangleDebug;
		public Rectangle rectangleSprite;
		public Texture2D prerenderMinimap = null;
		public Texture2D prerenderLightmap = null;

		/// <summary>
		/// Builds a new set on every read, collecting the Krypton light wrapped by each EntityLight
		/// in entityLights.
		/// </summary>
		public HashSet<ILight2D> entityLightsCompiled { get {
			HashSet<ILight2D> ret = new HashSet<ILight2D>();
			foreach(EntityLight light in entityLights) {
				ret.Add(light.light);
			}
			return ret;
		} }

		public HashSet<Rectangle> rectWalls = new HashSet<Rectangle>();
		public HashSet<Rectangle> rectHulls = new HashSet<Rectangle>();

		public HashSet<ShadowHull> shadowHulls = new HashSet<ShadowHull>();

		public HashSet<EntitySection> entitySections = new HashSet<EntitySection>();
		public HashSet<EntityLight> entityLights = new HashSet<EntityLight>();
		public HashSet<EntitySpawn> entitySpawns = new HashSet<EntitySpawn>();
		public HashSet<EntityStation> entityStations = new HashSet<EntityStation>();
		public HashSet<EntityCapture> entityCaptures = new HashSet<EntityCapture>();
		public HashSet<EntityReactor> entityReactors = new HashSet<EntityReactor>();
		public HashSet<EntityFlag> entityFlags = new HashSet<EntityFlag>();

		public HashSet<byte> players = new HashSet<byte>();

		public Vector2 position { get { return new Vector2(rectangle.X, rectangle.Y); } }
		public Color color = Color.White;
		public bool prerenderLightmapNeeded = true;
		public Vector2 prerenderLightmapPos = Vector2.Zero;

		/// <summary>
		/// chunkX and chunkY are chunk grid coordinates, and chunkSize is the side length in world
		/// pixels. For chunk (2, 3) with size 512, the rectangle starts at (1024, 1536). Each layer
		/// is wsize tiles on a side.
		/// </summary>
		public WorldChunk(int chunkX, int chunkY, int chunkSize, byte layers) {
			int wsize = chunkSize / World.TILE_SIZE;
			
			rectangle = new Rectangle(chunkX * chunkSize, chunkY * chunkSize, chunkSize, chunkSize);
			// The same area inset by 5 pixels on every side, so it is 10 pixels smaller in each
			// dimension.
			rectangleDebug = new Rectangle(rectangle.X + 5, rectangle.Y + 5, rectangle.Width - 10, rectangle.Height - 10);
			rectangleSprite = new Rectangle(0, 0, chunkSize - 1, chunkSize - 1);

			this.layers = new WorldChunkLayer[layers];
			
			for (int i = 0; i < layers; i++)
				this.layers[i] = new WorldChunkLayer(chunkX, chunkY, wsize);

		}

		public void PrerenderMinimap(GraphicsDevice device, SpriteBatch batch, Texture2D texture) {
			int scale = 8;
			
			// The translation moves the chunk's scaled origin to (0, 0). A wall at world x 1032 in
			// a chunk starting at 1024 is drawn at x 1 in the 64-wide target of a 512-pixel chunk.
			Matrix matrix = Matrix.CreateTranslation(-rectangle.X / scale, -rectangle.Y / scale, 0);
			RenderTarget2D rt2 = new RenderTarget2D(device, rectangle.Width / scale, rectangle.Height / scale);
			device.SetRenderTarget(rt2);
			device.Clear(Color.Transparent);
			
			batch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, matrix);
			foreach(Rectangle rect in rectWalls) {
				batch.Draw(texture, new Rectangle(rect.X / scale, rect.Y / scale, rect.Width / scale, rect.Height / scale), Color.White);
			}
			batch.End();
			
			// Restores the back buffer as the render target before the target is kept as a
			// texture.
			device.SetRenderTarget(null);

			// Disposes the previous minimap before replacing it, so repeated prerenders do not
			// keep old GPU textures alive.
			if (prerenderMinimap != null) prerenderMinimap.Dispose();
			prerenderMinimap = rt2;

		}

		public void PrerenderLightmap(GraphicsDevice device, KryptonEngine krypton, HashSet<ShadowHull> hulls) {
			BoundingRect bounding = new BoundingRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
			Matrix matrix = Matrix.CreateTranslation(-rectangle.X, -rectangle.Y, 0);
			// The render target covers the chunk at full resolution and includes a depth-stencil
			// buffer.
			RenderTarget2D rt2 = new RenderTarget2D(device, rectangle.Width, rectangle.Height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.PlatformContents);

			// Krypton renders the lights and the given hulls inside the chunk bounds into rt2. The
			// matrix shifts the chunk so its top-left corner is at (0, 0).
			krypton.LightMapPrepare(bounding, hulls, matrix, rt2);

			if (prerenderLightmap != null) prerenderLightmap.Dispose();
			prerenderLightmap = rt2;
			prerenderLightmapPos = bounding.Min;
			// Clearing the flag records that the cached lightmap matches the current state.
			// prerenderLightmapPos remembers where to place it in the world.
			prerenderLightmapNeeded = false;
		}

	}

}
