/*
 * Keeps dead-player markers that count down each frame and are drawn fading out. Update lowers
 * each marker's elapsed time, derives its fade from it and drops markers whose time is used up,
 * and Draw renders the rest with one shared texture.
 */
using System.Collections;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;

namespace Telrerex.Game
{
    internal class DeadPlayers
    {
        // Variables.
        public ArrayList deadPlayerList;

        // -- Core methods. --
        public DeadPlayers()
        {
            deadPlayerList = new ArrayList();
        }
        public void Add(Vector2 position, float rotation)
        {
            // Add the new player to the list.
            deadPlayerList.Add(new DeadPlayer
            {
                position = position,
                rotation = rotation
            });
        }
        public void Update()
        {
            if (deadPlayerList.Count == 0) { return; }

            // Check the list and remove dead characters.
            ArrayList deadPlayers = new ArrayList();
            foreach (DeadPlayer dead in deadPlayerList)
            {
                dead.elapsed -= Globals.Delta;
                // fade is the share of Consts.PLAYER_DEAD_LIMIT still left; with a limit of 2 and
                // 0.5 left it is 0.25, and Draw multiplies it into the tint so the marker grows
                // fainter.
                dead.fade = dead.elapsed / Consts.PLAYER_DEAD_LIMIT;

                if (dead.elapsed <= 0f)
                {
                    deadPlayers.Add(dead);
                }
            }
            // Expired markers are removed in a second pass because removing from an ArrayList
            // inside its own foreach throws InvalidOperationException.
            foreach (DeadPlayer dead in deadPlayers)
            {
                deadPlayerList.Remove(dead);
            }
        }
        public void Draw(SpriteBatch batch, Texture2D texture)
        {
            if (deadPlayerList.Count == 0) { return; }

            foreach (DeadPlayer dead in deadPlayerList)
            {
                batch.Draw(texture, dead.position, null, dead.color * dead.fade, dead.rotation, dead.origin, 1f, SpriteEffects.None, 0f);
            }
        }
    }
}
