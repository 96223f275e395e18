using Microsoft.Xna.Framework;

namespace Telrerex.Mapper
{
    /// <summary>
    /// The editor's world: the engine's world with the painted wall and hull grids, one 32-px cell per tile (Rectangle.Empty when unpainted).
    /// </summary>
    public class World : Telrerex.Engine.World
    {
        public Rectangle[,] walls, hulls;
    }
}
