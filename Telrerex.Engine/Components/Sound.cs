using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace Telrerex.Engine.Components
{
	/// <summary>
	/// Plays the sound cues, each one the file Sounds/&lt;cue&gt;.wav under the content folder. A cue that can't be played
	/// is reported through CueError.
	/// </summary>
	public class Sound
	{
		/// <summary>
		/// The distance (in world units) at which a positional cue can no longer be heard.
		/// </summary>
		public const float DISTANCE = 800f;

		private ContentManager content;
		private Dictionary<string, SoundEffect> effects = new Dictionary<string, SoundEffect>();

		public short VolumeEffects;
		public short VolumeMusic;
		public Vector2 Position;

		public event Action<Exception> CueError = delegate { };

		public Sound(ContentManager content)
		{
			this.content = content;
		}

		public void Update()
		{
		}

		public void PlaySfxCue(string cue)
		{
			PlaySfxCue(cue, Position, false);
		}

		public void PlaySfxCue(string cue, Vector2 position, bool positional = false)
		{
			try
			{
				SoundEffect effect;
				// Each cue is loaded once. A failed load is not cached, so it is tried again on
				// the next call.
				if (!effects.TryGetValue(cue, out effect))
				{
					using (Stream stream = TitleContainer.OpenStream(Path.Combine(content.RootDirectory, "Sounds", cue + ".wav")))
						effect = SoundEffect.FromStream(stream);
					effects[cue] = effect;
				}

				// Volumes run from 0 to 100. At 80, a positional cue 400 units away plays at 0.4
				// and pans 0.5 toward its side.
				float volume = VolumeEffects / 100f, pan = 0f;
				if (positional)
				{
					volume *= MathHelper.Clamp(1f - Vector2.Distance(position, Position) / DISTANCE, 0f, 1f);
					pan = MathHelper.Clamp((position.X - Position.X) / DISTANCE, -1f, 1f);
				}

				effect.Play(volume, 0f, pan);
			}
			catch (Exception ex)
			{
				// Every failure, a missing file included, goes to CueError instead of the caller.
				// The empty default handler removes the need for a null check.
				CueError(ex);
			}
		}
	}
}
