/*
 * One tile cell with its texture and sprite index, its world and chunk-local pixel rectangles, and
 * a draw tint.
 */
namespace Telrerex.Engine {
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework;

	public class WorldTile {
		public byte texture;
		public byte index;
		public Rectangle positionWorld = new Rectangle();
		public Rectangle positionChunk = new Rectangle();
		public Rectangle positionSprite = new Rectangle();
		public Color color = Color.White;

		/// <summary>
		/// Both arguments are in tile units and are scaled by TILE_SIZE into pixels.
		/// </summary>
		public WorldTile(Vector2 positionMap, Vector2 positionChunk) {
			this.positionWorld = new Rectangle((int)positionMap.X * World.TILE_SIZE, (int)positionMap.Y * World.TILE_SIZE, World.TILE_SIZE, World.TILE_SIZE);
			this.positionChunk = new Rectangle((int)positionChunk.X * World.TILE_SIZE, (int)positionChunk.Y * World.TILE_SIZE, World.TILE_SIZE, World.TILE_SIZE);
		}

		/// <summary>
		/// Draws at the chunk-local rectangle, because layers are rendered into a chunk-sized
		/// target. positionSprite is the source rectangle and starts empty.
		/// </summary>
		public void Draw(SpriteBatch batch, WorldSetTexture setTexture) {
			batch.Draw(setTexture.texture, this.positionChunk, this.positionSprite, this.color);
		}

	}

}
