/*
 * Collects vertices between Begin and End, then draws them with a vertex-coloured BasicEffect. Its
 * projection maps viewport pixels with the origin at the top left and y pointing down.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Engine.Components
{
    /// <summary>
    /// Draws coloured lines or triangles in screen pixels: Begin, AddVertex for each vertex, End.
    /// </summary>
    public class PrimitiveBatch
    {
        private GraphicsDevice device;
        private BasicEffect effect;
        private PrimitiveType type;
        private List<VertexPositionColor> vertices = new List<VertexPositionColor>();

        public PrimitiveBatch(GraphicsDevice device)
        {
            this.device = device;
            this.effect = new BasicEffect(device) { VertexColorEnabled = true };
        }

        public void Begin(PrimitiveType type)
        {
            this.type = type;
            this.vertices.Clear();
        }

        public void AddVertex(Vector2 position, Color color)
        {
            this.vertices.Add(new VertexPositionColor(new Vector3(position, 0), color));
        }

        public void End()
        {
            // Line lists use two vertices per primitive, other types three. Leftover vertices are
            // ignored: 7 vertices as triangles draw 2, and fewer than one primitive draws nothing.
            int count = this.type == PrimitiveType.LineList ? this.vertices.Count / 2 : this.vertices.Count / 3;
            if (count < 1) return;

            // Rebuilt on every End so the current viewport size is used. Passing the height as
            // bottom and 0 as top makes y grow downward.
            this.effect.Projection = Matrix.CreateOrthographicOffCenter(0, this.device.Viewport.Width, this.device.Viewport.Height, 0, 0, 1);
            foreach (EffectPass pass in this.effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                this.device.DrawUserPrimitives(this.type, this.vertices.ToArray(), 0, count);
            }
        }
    }
}
