/*
 * Draws a crosshair in one of three styles (four-arm cross, circle or dot), plus an X-shaped hit
 * marker while a short hit timer runs. Setting Position or Spread recomputes and caches every line
 * endpoint, so Draw only reads stored vertices. Because the cross arms are rebuilt only while type
 * is Standard, set type before assigning Position or Spread. Changes to the public length and
 * distance fields take effect only on the next Position or Spread assignment. Hit starts the
 * timer, and Update counts it down each frame using Globals.Delta.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine.Components;

namespace Telrerex.Game {
	class Crosshair {

		Vector2 position = Vector2.Zero;
		Vector2 hitmarkLine1Vertex1, hitmarkLine1Vertex2;
		Vector2 hitmarkLine2Vertex1, hitmarkLine2Vertex2;
		Vector2 standardVertexTop1, standardVertexTop2;
		Vector2 standardVertexLeft1, standardVertexLeft2;
		Vector2 standardVertexBottom1, standardVertexBottom2;
		Vector2 standardVertexRight1, standardVertexRight2;

		/// <summary>
		/// Shifts each arm one pixel sideways, and opposite arms go opposite ways: top and right by
		/// -1, bottom and left by +1.
		/// </summary>
		float offsetCrosshair = 1f;
		float offsetHitmark;
		/// <summary>
		/// distance is the gap from the centre to the inner end of each arm, and also the circle
		/// radius; spread is the last value given to Spread.
		/// </summary>
		float distance = 5f, spread;
		/// <summary>
		/// timeElapsed counts down from timeLimit (0.1 s) after each Hit while the marker is shown.
		/// </summary>
		float timeElapsed, timeLimit = 0.1f;

		public CrosshairType type;
		public CrosshairColor colorOption;
		public Color colorCrosshair = Color.White * 0.5f;
		public Color colorHitmark = Color.White;

		public int crosshairThickness = 2;
		public int hitmarkThickness = 1;

		public float hitmarkLength = 8f;
		public float distanceSpread = 1.5f;
		public float distanceLength = 8f;
		public float distanceMin = 5f;

		public bool visible, hit;

		public Vector2 Position {
			get {
				return position;
			}
			set {
				// The stored centre is one pixel up and left of the requested point; for example,
				// (100,100) is stored as (99,99).
				position = new Vector2(value.X - 1f, value.Y - 1f);
				// Ignoring offsetHitmark, a centre of (99,99) with hitmarkLength 8 gives a first
				// diagonal from (92,91) to (108,107) and a second from (108,91) to (92,107).
				hitmarkLine1Vertex1 = new Vector2(position.X - hitmarkLength + offsetHitmark + 1f, position.Y - hitmarkLength);
				hitmarkLine1Vertex2 = new Vector2(position.X + hitmarkLength + offsetHitmark + 1f, position.Y + hitmarkLength - offsetHitmark);
				hitmarkLine2Vertex1 = new Vector2(position.X + hitmarkLength + offsetHitmark + 1f, position.Y - hitmarkLength + offsetHitmark);
				hitmarkLine2Vertex2 = new Vector2(position.X - hitmarkLength + offsetHitmark + 1f, position.Y + hitmarkLength);
				// Re-applies the current spread so the cross arms follow the new centre.
				Spread = spread;
			}
		}

		/// <summary>
		/// Write-only; keeps the chosen option in colorOption so translucent can rebuild the colour
		/// from it, and any unlisted option falls back to white.
		/// </summary>
		public CrosshairColor color {
			set {
				colorOption = value;
				switch (value) {
					case CrosshairColor.LightRed: colorCrosshair = Color.OrangeRed; break;
					case CrosshairColor.LightYellow: colorCrosshair = Color.Yellow; break;
					case CrosshairColor.LightGreen: colorCrosshair = Color.LightGreen; break;
					case CrosshairColor.LightBlue: colorCrosshair = Color.LightBlue; break;
					case CrosshairColor.DarkRed: colorCrosshair = Color.Red; break;
					case CrosshairColor.DarkYellow: colorCrosshair = Color.DarkGoldenrod; break;
					case CrosshairColor.DarkGreen: colorCrosshair = Color.Green; break;
					case CrosshairColor.DarkBlue: colorCrosshair = Color.Blue; break;
					case CrosshairColor.Black: colorCrosshair = Color.Black; break;
					default: colorCrosshair = Color.White; break;
				}
			}
		}

		/// <summary>
		/// Resets the colour from colorOption before scaling, so setting true repeatedly halves
		/// only once instead of compounding.
		/// </summary>
		public bool translucent {
			set {
				color = colorOption;
				// Multiplying an XNA Color by 0.5 scales every channel, alpha included.
				colorCrosshair *= value ? 0.5f : 1;
			}
		}

		/// <summary>
		/// distance = distanceMin + spread * distanceSpread; for example, spread 2 gives 5 + 2 *
		/// 1.5 = 8, so the top arm runs from y - 8 to y - 16.
		/// </summary>
		public float Spread {
			set {
				spread = value;
				distance = distanceMin + spread * distanceSpread;
				// distance is still updated for other types, so the Circle style resizes with
				// spread.
				if (type == CrosshairType.Standard) {
					standardVertexTop1 = new Vector2(position.X - offsetCrosshair, position.Y - distance);
					standardVertexTop2 = new Vector2(position.X - offsetCrosshair, position.Y - distance - distanceLength);
					standardVertexBottom1 = new Vector2(position.X + offsetCrosshair, position.Y + distance);
					standardVertexBottom2 = new Vector2(position.X + offsetCrosshair, position.Y + distance + distanceLength);
					standardVertexLeft1 = new Vector2(position.X - distance, position.Y + offsetCrosshair);
					standardVertexLeft2 = new Vector2(position.X - distance - distanceLength, position.Y + offsetCrosshair);
					standardVertexRight1 = new Vector2(position.X + distance, position.Y - offsetCrosshair);
					standardVertexRight2 = new Vector2(position.X + distance + distanceLength, position.Y - offsetCrosshair);
				}
			}
		}

		/// <summary>
		/// Clears hit once the countdown reaches zero; it does nothing while no hit is active.
		/// </summary>
		public void Update() {
			if (hit) {
				timeElapsed -= Globals.Delta;
				if (timeElapsed <= 0)
					hit = false;
			}
		}

		/// <summary>
		/// A new hit restarts the full 0.1 s even if a marker is already showing.
		/// </summary>
		public void Hit() {
			hit = true;
			timeElapsed = timeLimit;
		}

		public void Draw(SpriteBatch batch) {
			switch (type) {
				case CrosshairType.Standard:
					Polygons.DrawLineSegment(batch, standardVertexTop1, standardVertexTop2, colorCrosshair, crosshairThickness);
					Polygons.DrawLineSegment(batch, standardVertexLeft1, standardVertexLeft2, colorCrosshair, crosshairThickness);
					Polygons.DrawLineSegment(batch, standardVertexRight1, standardVertexRight2, colorCrosshair, crosshairThickness);
					Polygons.DrawLineSegment(batch, standardVertexBottom1, standardVertexBottom2, colorCrosshair, crosshairThickness);
					break;
				case CrosshairType.Circle:
					// A 16-segment circle whose radius grows with spread.
					Polygons.DrawCircle(batch, position, distance, colorCrosshair, crosshairThickness, 16);
					break;
				case CrosshairType.Dot:
					// A fixed 2-pixel-radius circle drawn with 4 segments, so it appears as a
					// small diamond.
					Polygons.DrawCircle(batch, position, 2f, colorCrosshair, crosshairThickness, 4);
					break;
			}
			// The hit marker is drawn on top of every crosshair style.
			if (hit) {
				Polygons.DrawLineSegment(batch, hitmarkLine1Vertex1, hitmarkLine1Vertex2, colorHitmark, hitmarkThickness);
				Polygons.DrawLineSegment(batch, hitmarkLine2Vertex1, hitmarkLine2Vertex2, colorHitmark, hitmarkThickness);
			}
		}

	}
}
