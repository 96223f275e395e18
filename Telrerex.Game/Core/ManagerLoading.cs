using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;

namespace Telrerex.Game.Core {
    /// <summary>
    /// Manages the loading screen.
    /// </summary>
    public class ManagerLoading {
        private Label labelTitle;
        private Label labelOutput;

        private Box boxTitlePercentage;
        private Box boxOutputPercentage;

        /// <summary>
        /// These are fractions of the display width, so 0.5 on a 1280-wide display gives a
        /// 640-pixel bar. They start at 0.
        /// </summary>
        private float titlePercentage;
        private float outputPercentage;

        /// <summary>
        /// The parent manager.
        /// </summary>
        public Manager Manager { get; private set; }

        /// <summary>
        /// Initializes a new loading manager for a specific manager instance.
        /// </summary>
        /// <param name="manager">The manager this console loader will be internally assiocated with.</param>
        public ManagerLoading(Manager manager) {
            this.Manager = manager;

            labelTitle = new Label( Program.fontTitle, "Telrerex", 700 ) { Color = Color.White, Shadow = true };
            labelOutput = new Label( Program.fontSubtitle, "Initialized", 700 ) { Color = Color.White, Shadow = true };

            // Both bars start at full display width until Reset or Write sets their widths from
            // the stored fractions.
            boxTitlePercentage = new Box( Globals.TextureBlank, Vector2.Zero, Manager.DisplayWidth, 10, Color.White * 0.9f );
            boxOutputPercentage = new Box( Globals.TextureBlank, Vector2.Zero, Manager.DisplayWidth, 5, Color.White * 0.5f );
        }

        /// <summary>
        /// Reloads the loading manager and the relative properties of the internal elements.
        /// </summary>
        public void Reset()
        {
            // Order matters here. Each line reads a position set by the line before, so everything
            // hangs off the title bar's bottom, 40 pixels above the display bottom.
            boxTitlePercentage.Bottom = Manager.DisplayHeight - 40;
            boxOutputPercentage.Top = boxTitlePercentage.Bottom + 1;
            labelOutput.Bottom = boxTitlePercentage.Top - 20;
            // This centres on MaximumWidth rather than the current text width, so the left edge
            // stays fixed as the text changes.
            labelOutput.Left = ( ( Manager.DisplayWidth - labelOutput.MaximumWidth ) / 2f );
            labelTitle.Bottom = labelOutput.Top - 5;
            labelTitle.Left = labelOutput.Left;

            // Recomputes both bar widths from the stored fractions for the current display width.
            UpdatePercentageBars();
        }

        /// <summary>
        /// Draws the loading manager.
        /// </summary>
        public void Draw() {
            Manager.Batch.Begin();
            labelTitle.Draw( Manager.Batch );
            labelOutput.Draw( Manager.Batch );
            boxTitlePercentage.Draw( Manager.Batch );
            boxOutputPercentage.Draw( Manager.Batch );
            Manager.Batch.End();
        }

        /// <summary>
        /// Shows the loading manager when the game is non responsive.
        /// </summary>
        public void Show() {
            Manager.ShowLoading();
        }

        /// <summary>
        /// Hides the loading manager when the game is responsive again.
        /// </summary>
        public void Hide() {
            Manager.HideLoading();
        }

        /// <summary>
        /// Writes text with the loading manager.
        /// </summary>
        /// <param name="title">The main text area to write to.</param>
        /// <param name="output">The sub text area to write to.</param>
        /// <param name="titlePercentage">The percentage of the main text indicator to use.</param>
        /// <param name="outputPercentage">The percentage of the sub text indicator to use.</param>
        public void Write( string title, string output, float titlePercentage = -1, float outputPercentage = -1 ) {
            labelTitle.Text = title;
            labelOutput.Text = output;

            // Keeps the title 5 pixels above the output label after both texts change.
            labelTitle.Bottom = labelOutput.Top - 5;

            UpdatePercentageBars( titlePercentage, outputPercentage );
        }

        /// <summary>
        /// Updates the percentage bars of the loading manager.
        /// </summary>
        /// <param name="title">The percentage of the main text indicator to use.</param>
        /// <param name="output">The percentage of the sub text indicator to use.</param>
        private void UpdatePercentageBars( float title = -1, float output = -1 ) {
            // A negative value, including the default -1, keeps the previous fraction, so Write
            // can change one bar alone.
            if ( title >= 0 ) titlePercentage = title;
            if ( output >= 0 ) outputPercentage = output;
            boxTitlePercentage.Width = Manager.DisplayWidth * titlePercentage;
            boxOutputPercentage.Width = Manager.DisplayWidth * outputPercentage;
        }
    }
}
