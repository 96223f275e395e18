// Stand-in for the Krypton 2D lighting renderer: the light texture is plain white, as no lighting is drawn.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Krypton
{
    public static class LightTextureBuilder
    {
        public static Texture2D CreatePointLight(GraphicsDevice device, int size)
        {
            Texture2D texture = new Texture2D(device, size, size);
            Color[] data = new Color[size * size];
            for (int i = 0; i < data.Length; i++) data[i] = Color.White;
            texture.SetData(data);
            return texture;
        }
    }
}
