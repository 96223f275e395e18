/*
 * Loads a named tile set from the Sets folder. It reads set.xml, which lists texture files, hashes
 * each file, and folds all the hashes into globalHash. Load failures are recorded in error and
 * errorFile instead of being thrown. LoadContent must run after construction to create the GPU
 * textures. ReturnSpritePosition then maps a tile index to its source rectangle on a texture
 * sheet.
 */
namespace Telrerex.Engine {

	using System;
	using System.IO;
	using System.Xml;
	using System.Collections.Generic;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;

	public class WorldSet {

		// The tile length of the occurences on the tilesheet
		public const int SET_TILE_LENGTH = 16;

		public List<WorldSetTexture> textures;
		public string name;
		public string path;
		public string hash;

		public string globalHash;

		public bool error = false;
		public string errorFile = "";

		public WorldSet(string name, string basePath) {
			this.name = name;
			this.path = basePath + "Sets/" + name + "/";
			// If the folder or set.xml is missing, the constructor returns with textures left
			// null.
			if (!Directory.Exists(path) || !File.Exists(path + "set.xml")) {
				error = true;
				errorFile = "set.xml";
				return;
			}

			hash = ConvertHash.CheckFile(path + "set.xml");
			globalHash = hash;
			XmlTextReader treader = new XmlTextReader(path + "set.xml");
			// With no resolver, the reader does not fetch external entities or DTDs referenced by
			// set.xml.
			treader.XmlResolver = null;
			XmlDocument xml = new XmlDocument();
			try { xml.Load(treader); } finally { treader.Close(); }
			textures = new List<WorldSetTexture>();
			foreach(XmlNode node in xml["set"].ChildNodes) {
				string newPath = path + node.InnerText;
				WorldSetTexture toAdd;
				// A failure in the WorldSetTexture constructor, such as a failed file hash, stops
				// the loop. textures keeps the entries added so far, and globalHash stays an
				// unreduced concatenation.
				try {
					toAdd = new WorldSetTexture(node.InnerText, newPath);
				} catch (Exception) {
					error = true;
					errorFile = node.InnerText;
					return;
				}
				textures.Add(toAdd);
				globalHash += toAdd.hash;
			}

			// globalHash is the set.xml hash followed by each texture hash in file order, reduced
			// to a single checksum.
			globalHash = ConvertHash.CheckSum(globalHash);
		}

		public void LoadContent(GraphicsDevice device, Texture2D defaultTexture) {
			foreach(WorldSetTexture texture in textures) {
				// A missing file gets the fallback texture and keeps its tilesize unchanged, which
				// is 0 unless set before.
				if (!File.Exists(texture.path)) {
					texture.texture = defaultTexture;
					continue;
				}

				using(Stream titleStream = new FileStream(texture.path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					texture.texture = WorldSetTexture.PreMultiplyAlpha(Texture2D.FromStream(device, titleStream));
					// Each sheet is 16 tiles across, so a 512-pixel-wide sheet gives a tilesize of
					// 32.
					texture.tilesize = texture.texture.Width / WorldSet.SET_TILE_LENGTH;
				}
			}
		}

		/// <summary>
		/// Tiles are numbered row by row, 16 per row. Index 37 gives row 2 and column 5, which with
		/// tilesize 32 is the rectangle (160, 64, 32, 32).
		/// </summary>
		public Rectangle ReturnSpritePosition(byte texture = 0, byte index = 0) {
			int row = (int) Math.Floor((float)index / WorldSet.SET_TILE_LENGTH);
			int col = index - WorldSet.SET_TILE_LENGTH * row;

			int tilesize = textures[texture].tilesize;

			return new Rectangle(col * tilesize, row * tilesize, tilesize, tilesize);
		}

	}

}
