/*
 * Holds poems and advances each one on Update. A poem whose Update returns true is removed and its
 * OnRemoved then runs. Remove drops a poem without calling OnRemoved.
 */
using System.Collections.Generic;

namespace Telrerex.Engine.Components
{
    /// <summary>
    /// Runs its poems every frame and drops those that have stopped.
    /// </summary>
    public class PoemStack
    {
        private List<Poem> poems = new List<Poem>();

        public void Add(Poem poem, bool start)
        {
            this.poems.Add(poem);

            if (start)
                poem.Start();
        }

        public void Remove(Poem poem)
        {
            this.poems.Remove(poem);
        }

        public void Update(float delta)
        {
            // Iterates a copy, so callbacks may add or remove poems during the loop; poems added
            // here first run on the next Update.
            foreach (Poem poem in this.poems.ToArray())
            {
                if (!poem.Update(delta)) continue;

                this.poems.Remove(poem);

                if (poem.OnRemoved != null)
                    poem.OnRemoved(poem);
            }
        }
    }
}
