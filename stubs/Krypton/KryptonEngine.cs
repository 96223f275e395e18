// Stand-in for the Krypton 2D lighting renderer: it keeps the lights and hulls and draws no lighting (the light map stays full-bright).
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Krypton.Common;
using Krypton.Lights;

namespace Krypton
{
    public class KryptonEngine
    {
        private GraphicsDevice device;

        public bool SpriteBatchCompatablityEnabled { get; set; }
        public CullMode CullMode { get; set; }
        public float Bluriness { get; set; }
        public Color AmbientColor { get; set; }
        public Matrix Matrix { get; set; }

        public List<ShadowHull> Hulls { get; } = new List<ShadowHull>();
        public List<ILight2D> LightsDynamic { get; } = new List<ILight2D>();
        public List<ILight2D> LightsStatic { get; } = new List<ILight2D>();

        public RenderTarget2D LightMap { get; private set; }
        public KryptonRenderHelper RenderHelper { get; private set; }

        public void Initialize(GraphicsDevice device)
        {
            this.device = device;
            this.LightMap = new RenderTarget2D(device, device.PresentationParameters.BackBufferWidth, device.PresentationParameters.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.PlatformContents);
            this.FullBright(this.LightMap);
        }

        public void LoadContent(Effect effect)
        {
            this.RenderHelper = new KryptonRenderHelper() { Effect = effect };
        }

        /// <summary>
        /// Ignores the view, the hulls and the clear flag, as the other overload ignores its
        /// arguments, and only clears the target to white; Krypton renders each light and its
        /// hulls' shadows here.
        /// </summary>
        public void LightMapPrepare(BoundingRect view, HashSet<ShadowHull> hulls, bool clear)
        {
            this.FullBright(this.LightMap);
        }

        public void LightMapPrepare(BoundingRect bounds, HashSet<ShadowHull> hulls, Matrix matrix, RenderTarget2D target)
        {
            this.FullBright(target);
        }

        /// <summary>
        /// Empty here; Krypton draws the light map over the scene.
        /// </summary>
        public void Draw()
        {
        }

        private void FullBright(RenderTarget2D target)
        {
            RenderTargetBinding[] bindings = this.device.GetRenderTargets();
            this.device.SetRenderTarget(target);
            this.device.Clear(Color.White);
            this.device.SetRenderTargets(bindings);
        }
    }
}
