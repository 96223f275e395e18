using System;

namespace Telrerex.Engine.Components
{
    /// <summary>
    /// A timer run by a PoemStack: timed poems stop after their duration, untimed ones update every frame until removed.
    /// </summary>
    public class Poem
    {
        public bool timed;
        public float duration;
        public bool loop;
        public float elapsed;
        public bool running;

        public Action<Poem> OnStarted;
        public Action<Poem> OnUpdated;
        public Action<Poem> OnStopped;
        public Action<Poem> OnRemoved;

        /// <summary>
        /// How far a timed poem has come, from 0 to 1.
        /// </summary>
        public float TimeProgress { get { return this.duration > 0 ? Math.Min(1f, this.elapsed / this.duration) : 1f; } }

        public Poem(bool timed, float duration, bool loop)
        {
            this.timed = timed;
            this.duration = duration;
            this.loop = loop;
        }

        public void Start()
        {
            this.elapsed = 0;
            this.running = true;

            if (this.OnStarted != null)
                this.OnStarted(this);
        }

        /// <summary>
        /// Advances the poem; returns true once it has stopped and can be removed.
        /// </summary>
        public bool Update(float delta)
        {
            // A poem that was never started does nothing and never reports done, so it stays in
            // its stack.
            if (!this.running) return false;

            this.elapsed += delta;

            // OnUpdated runs before the end check. On the last frame it sees elapsed past
            // duration, e.g. 0.98 + 0.05 = 1.03 of 1.
            if (this.OnUpdated != null)
                this.OnUpdated(this);

            if (!this.timed || this.elapsed < this.duration) return false;

            if (this.OnStopped != null)
                this.OnStopped(this);

            if (!this.loop) return true;

            // A loop restarts at zero and drops the overshoot. OnStarted is not raised again.
            this.elapsed = 0;
            return false;
        }
    }
}
