/*
 * Shared static frame-timing state and helpers. UpdateFramerate runs once per frame: it sets Delta
 * to the frame's seconds times Speed, and once per second copies Framecount into Framerate and
 * resets the counter. Framecount is only reset here. The ReturnFixed overloads turn a per-step
 * amount into the amount for the current frame by scaling it by delta / Consts.GAME_STEP.
 */
using System;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;

namespace Telrerex.Game {

	public static class Globals {

		public static String Path;

		public static TimeSpan TimeElapsed = TimeSpan.Zero;
		/// <summary>
		/// Already multiplied by Speed, so Speed 0.5 halves every Delta-based motion and timer.
		/// </summary>
		public static float Delta = 0f;
		public static float Speed = 1f;

		public static int Framecount = 0;
		public static int Framerate { get; private set; }

		public static Texture2D TextureBlank;
		public static Texture2D TextureMissing;

		public static void UpdateFramerate(GameTime gameTime) {
			TimeElapsed += gameTime.ElapsedGameTime;
			Delta = (float)gameTime.ElapsedGameTime.TotalSeconds * Speed;
			// Subtracting one second rather than zeroing keeps the remainder; for example, 1.02 s
			// leaves 0.02 s, so the counting windows don't drift.
			if (TimeElapsed > TimeSpan.FromSeconds(1)) {
				TimeElapsed -= TimeSpan.FromSeconds(1);
				Framerate = Framecount;
				Framecount = 0;
			}
		}

		/// <summary>
		/// A frame exactly one GAME_STEP long returns value unchanged; a frame twice as long
		/// returns twice value.
		/// </summary>
		public static float ReturnFixed(float value) {
			return value * Delta / Consts.GAME_STEP;
		}

		/// <summary>
		/// Like the overload above, but with a caller-given delta instead of Delta, so Speed is not
		/// applied.
		/// </summary>
		public static float ReturnFixed(float value, float delta) {
			return value * delta / Consts.GAME_STEP;
		}

		public static double ReturnFixed(double value) {
			return value * Delta / Consts.GAME_STEP;
		}

		public static double ReturnFixed(double value, float delta) {
			return value * delta / Consts.GAME_STEP;
		}

		public static Vector2 ReturnFixed(Vector2 value) {
			return value * Delta / Consts.GAME_STEP;
		}

		public static Vector2 ReturnFixed(Vector2 value, float delta) {
			return value * delta / Consts.GAME_STEP;
		}

	}
}
