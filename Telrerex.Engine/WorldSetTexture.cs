/*
 * Describes one tile sheet: its name, its file path, a hash of the file taken at construction,
 * and, after loading, the GPU texture and tile size.
 */
namespace Telrerex.Engine {
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework;

	public class WorldSetTexture {
		public Texture2D texture;
		public string name;
		public string path;
		public string hash;
		public int tilesize;

		public WorldSetTexture(string name, string path) {
			this.name = name;
			this.path = path;
			this.hash = ConvertHash.CheckFile(path);
		}

		/// <summary>
		/// Changes the texture in place and returns the same instance. Each color channel is scaled
		/// by alpha, so (200, 100, 0, 128) becomes about (100, 50, 0, 128).
		/// </summary>
		public static Texture2D PreMultiplyAlpha(Texture2D tex) {
			Color[] data = new Color[tex.Width * tex.Height];
			tex.GetData(data);
			for (int i = 0; i < data.Length; i++) {
				Color color = data[i];
				data[i] = new Color(color.R, color.G, color.B) * (color.A / 255.0f);
			}
			tex.SetData(data);
			return tex;
		}

	}

}
