// Stand-in for the XNA WinForms sample's GraphicsDeviceControl: the control's device lives in a MonoGame window instead.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WinFormsGraphicsDevice
{
    /// <summary>
    /// A window with a graphics device: Initialize once the device exists, Draw each frame, OnResize when the window's size changes.
    /// </summary>
    public abstract class GraphicsDeviceControl
    {
        ControlGame game;

        protected GraphicsDeviceControl()
        {
            game = new ControlGame(this);
        }

        public GraphicsDevice GraphicsDevice { get { return game.GraphicsDevice; } }

        /// <summary>
        /// Holds the graphics device service, so a ContentManager can be made from it.
        /// </summary>
        public GameServiceContainer Services { get { return game.Services; } }

        public int Width { get { return game.Window.ClientBounds.Width; } }

        public int Height { get { return game.Window.ClientBounds.Height; } }

        /// <summary>
        /// The window is drawn each frame anyway.
        /// </summary>
        public void Invalidate() { }

        protected virtual void OnResize(EventArgs e) { }

        protected abstract void Initialize();

        protected abstract void Draw();

        /// <summary>
        /// Shows the window and draws it until it is closed (or Exit is called); then releases the device.
        /// </summary>
        public void Run()
        {
            using (game)
                game.Run();
        }

        public void Exit()
        {
            game.Exit();
        }

        class ControlGame : Game
        {
            GraphicsDeviceControl control;

            public ControlGame(GraphicsDeviceControl control)
            {
                this.control = control;
                new GraphicsDeviceManager(this) { PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8 };
                Window.AllowUserResizing = true;
                Window.ClientSizeChanged += (sender, e) => control.OnResize(e);
            }

            protected override void LoadContent()
            {
                control.Initialize();
            }

            protected override void Draw(GameTime gameTime)
            {
                control.Draw();
            }
        }
    }
}
