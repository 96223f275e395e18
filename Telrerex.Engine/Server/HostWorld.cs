/*
 * Loads a map on the server and prepares its collision and objective state. The constructor reads
 * the map file and allows importing only the objective entities of the map's game mode. It then
 * loads entities and files each wall rectangle into every chunk the rectangle overlaps. Team-owned
 * capture points start out fully captured.
 */
using Telrerex.Engine.Variables;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server
{
    public class HostWorld : World
    {
        public HostWorld(string name, string path)
        {
            // path must already end with a directory separator: "/srv/game/" and "arena" give
            // "/srv/game/Maps/arena.map".
            Initialize(path + "Maps/" + name + ".map");

            // These flags are set after Initialize and before XmlLoadEntities, so they are in
            // place when entities load.
            this.importCaptures = this.mode == GameMode.Domination;
            this.importReactors = this.mode == GameMode.BaseAttack;
            this.importFlags    = this.mode == GameMode.CaptureTheFlag;

            this.XmlLoadEntities(true);

            // A wall that crosses a chunk border is added to every chunk it touches.
            foreach (Rectangle rect in this.XmlLoadBlockers("walls"))
                foreach (WorldChunk chunk in this.ReturnChunks(rect))
                    chunk.rectWalls.Add(rect);

            foreach (EntityCapture entity in this.entityCaptures)
            {
                // Captures owned by a real team start in Captured at 100 percent. Spectator or
                // Everyone captures keep their loaded state.
                if (entity.Team != Team.Spectator && entity.Team != Team.Everyone)
                {
                    entity.state   = EntityCaptureState.Captured;
                    entity.percentage = 100;
                }
            }
        }

        public void RegisterPlayerInChunk(Player player)
        {
            // Uses the hitbox inflated by PLAYER_HITBOX_INFLATE_FACTOR, so a player near a border
            // is also registered in the neighbouring chunks. The result is stored on player.chunks
            // before registering.
            player.chunks = this.ReturnChunks(player.rectF.Inflate(Consts.PLAYER_HITBOX_INFLATE_FACTOR, Consts.PLAYER_HITBOX_INFLATE_FACTOR));
            this.RegisterPlayer(player.chunks, player.index);
        }
    }
}
