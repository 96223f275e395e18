// Stand-in for the Krypton 2D lighting renderer: its debug drawing helper, which draws nothing.
using Microsoft.Xna.Framework.Graphics;
using Krypton.Common;

namespace Krypton
{
    public class KryptonRenderHelper
    {
        public Effect Effect { get; set; }

        public void ClearHullArrays()
        {
        }

        public void BufferAddShadowHull(ShadowHull hull)
        {
        }

        public void BufferAddBoundOutline(BoundingRect rect)
        {
        }

        public void BufferDraw()
        {
        }
    }
}
