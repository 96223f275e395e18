/*
 * Holds a square grid of tiles for one layer of a chunk. It can bake them into a single
 * chunk-sized texture, drawing each tile with its set texture at its chunk-local position.
 */
namespace Telrerex.Engine {

	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework;

	public class WorldChunkLayer {

		public WorldTile[,] tiles;
		public Texture2D prerender = null;

		/// <summary>
		/// length is the tile count per side. Tiles are indexed [x, y]. With chunkX 1 and length
		/// 16, the tile at [3, 0] has map x 1 * 16 + 3 = 19.
		/// </summary>
		public WorldChunkLayer(int chunkX, int chunkY, int length) {
			tiles = new WorldTile[length, length];
			for (int col = 0; col < length; col++) {
				for (int row = 0; row < length; row++) {
					tiles[row, col] = new WorldTile(
						new Vector2(chunkX * length + row, chunkY * length + col),
						new Vector2(row, col)
					);
				}
			}
		}

		/// <summary>
		/// The tile's texture byte indexes set.textures, so it must be below that list's count. The
		/// previous prerender is disposed only after the new one is drawn.
		/// </summary>
		public void Prerender(GraphicsDevice device, SpriteBatch batch, WorldSet set, int chunkSize) {
			RenderTarget2D rt2 = new RenderTarget2D(device, chunkSize, chunkSize);
			device.SetRenderTarget(rt2);
			device.Clear(Color.Transparent);
			
			batch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
			foreach(WorldTile tile in tiles) {
				tile.Draw(batch, set.textures[tile.texture]);
			}
			
			batch.End();
			device.SetRenderTarget(null);

			if (prerender != null) prerender.Dispose();
			prerender = rt2;
		}

	}

}
