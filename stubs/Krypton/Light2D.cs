// Stand-in for the Krypton 2D lighting renderer: a light's data, usable without a graphics device.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Krypton.Common;

namespace Krypton.Lights
{
    public class Light2D : ILight2D
    {
        public Texture2D Texture { get; set; }
        public Vector2 Position { get; set; }
        public float X { get { return this.Position.X; } set { this.Position = new Vector2(value, this.Position.Y); } }
        public float Y { get { return this.Position.Y; } set { this.Position = new Vector2(this.Position.X, value); } }
        public float Angle { get; set; }
        public float Fov { get; set; } = MathHelper.TwoPi;
        public float Intensity { get; set; } = 1f;
        public float Range { get; set; } = 1f;
        public Color Color { get; set; } = Color.White;
        public bool IsOn { get; set; } = true;

        public BoundingRect Bounds { get { return new BoundingRect(this.Position, this.Range); } }
    }
}
