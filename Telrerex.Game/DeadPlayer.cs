/*
 * Holds the drawing state of a dead player's body: a texture drawn at full scale with a
 * translucent tint, rotated about texture pixel (32,32). Its fade and elapsed values are only
 * stored here.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;
using Telrerex.Engine.Components;

namespace Telrerex.Game {
	class DeadPlayer {
		public Vector2 position = Vector2.Zero;
		public Vector2 origin = new Vector2(32, 32);
		public Color color = Color.White * 0.5f;
		public float rotation = 0f;
		public float fade = 1f;
		public float elapsed = Consts.PLAYER_DEAD_LIMIT;

		public void Draw(SpriteBatch batch, Texture2D texture) {
			batch.Draw(texture, position, null, color, rotation, origin, 1f, SpriteEffects.None, 0);
		}
	}
}
