// Stand-in for the ProjectMercury particle engine: the renderers draw nothing.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectMercury.Renderers
{
    public abstract class Renderer
    {
        public virtual void LoadContent(ContentManager content) { }
        /// <summary>
        /// Empty here, unlike ProjectMercury's renderers, which draw the effect's particles.
        /// </summary>
        public virtual void RenderEffect(ParticleEffect effect, ref Matrix transform) { }
    }

    public class SpriteBatchRenderer : Renderer
    {
        public IGraphicsDeviceService GraphicsDeviceService { get; set; }
    }
}
