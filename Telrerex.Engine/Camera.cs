/*
 * Keeps a 2D view's centre, rotation and zoom, and turns them into the transform a SpriteBatch
 * draws with. Screen reads the back buffer size from the device on every call, so Bounds, Matrix
 * and ZoomRes follow a resize without any update step. Setting ZoomRes goes through the Zoom
 * setter, so OnZoom fires either way. Shake stores a strength and a duration. Update turns them
 * each frame into a random, fading offset, which Matrix adds to Position and Bounds leaves out.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Krypton.Common;

namespace Telrerex.Engine
{
    /// <summary>
    /// A 2D view of the world: Position is the centre of the screen; Matrix is the SpriteBatch transform.
    /// ZoomRes is the zoom at a 1280 pixel wide screen, scaled to the real width.
    /// </summary>
    public class Camera
    {
        private const float BASE_WIDTH = 1280f;

        private GraphicsDevice device;
        private float zoom = 1f, zoomRes = 1f;
        private float shakeDuration, shakeElapsed, shakeMagnitude;
        private Vector2 shakeOffset = Vector2.Zero;

        public event Action OnZoom;

        public Vector2 Position { get; set; }
        public float Rotation { get; set; }

        public float Zoom
        {
            get { return zoom; }
            set
            {
                zoom = value;
                if (OnZoom != null) OnZoom();
            }
        }

        public float ZoomRes
        {
            get { return zoomRes; }
            set
            {
                zoomRes = value;
                // Scales by the ratio of the real width to 1280 and goes through the Zoom setter
                // so OnZoom fires. For example, ZoomRes 1 gives Zoom 1.5 on a 1920 wide back
                // buffer and 0.5 on a 640 wide one.
                Zoom = value * Screen.Width / BASE_WIDTH;
            }
        }

        public BoundingRect Screen
        {
            get { return new BoundingRect(0, 0, device.PresentationParameters.BackBufferWidth, device.PresentationParameters.BackBufferHeight); }
        }

        public BoundingRect Bounds
        {
            get
            {
                BoundingRect screen = Screen;
                // The world area seen at the current zoom, without rotation or shake. For a
                // 1280x720 screen at zoom 2 centred on (100, 50), this is (-220, -130, 640, 360).
                return new BoundingRect(Position.X - screen.Width / 2f / zoom, Position.Y - screen.Height / 2f / zoom, screen.Width / zoom, screen.Height / zoom);
            }
        }

        public Matrix Matrix
        {
            get
            {
                BoundingRect screen = Screen;
                Vector2 position = Position + shakeOffset;
                // XNA matrices apply from left to right. The world is moved so the shaken position
                // sits at the origin, then rotated, then scaled, and last moved so the origin
                // lands at the screen centre.
                return Matrix.CreateTranslation(-position.X, -position.Y, 0) * Matrix.CreateRotationZ(Rotation) * Matrix.CreateScale(zoom, zoom, 1) * Matrix.CreateTranslation(screen.Width / 2f, screen.Height / 2f, 0);
            }
        }

        public Camera(GraphicsDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// Shakes the view for duration seconds by up to magnitude pixels, weaker with distance and none beyond maxDistance.
        /// </summary>
        public void Shake(float duration, float magnitude, float distance, float maxDistance)
        {
            // Strength falls linearly with distance. Magnitude 10 at distance 200 with maxDistance
            // 800 gives 7.5. At or beyond maxDistance it is 0, the call returns, and any running
            // shake goes on as it was.
            float strength = magnitude * MathHelper.Clamp(1f - distance / maxDistance, 0f, 1f);
            if (strength <= 0f) return;

            // A shake that passes the check replaces the running one, even a stronger one, and
            // restarts its clock.
            shakeDuration = duration;
            shakeElapsed = 0f;
            shakeMagnitude = strength;
        }

        public void Update(Random random, float delta)
        {
            shakeElapsed += delta;
            // Before the first Shake, duration and elapsed are both 0, so this branch runs and the
            // offset stays zero.
            if (shakeElapsed >= shakeDuration)
            {
                shakeOffset = Vector2.Zero;
                return;
            }

            float angle = (float)(random.NextDouble() * MathHelper.TwoPi);
            // Fades linearly over the duration: halfway through, the offset is half the stored
            // strength. Its direction is picked at random again every frame.
            float strength = shakeMagnitude * (1f - shakeElapsed / shakeDuration);
            shakeOffset = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * strength;
        }
    }
}
