/*
 * Clickable rectangle with a text label. The Box holds position and size, and the Label is
 * repositioned inside it after every change to text, position or size. Hovered recolors both parts
 * from the normal, hovered or disabled palette and reports whether the mouse rectangle overlaps
 * the box. Clicked builds on Hovered and fires OnButtonClick, and Draw paints box then label with
 * a shared opacity. Colors only change when Hovered runs, either directly or through Clicked.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;

namespace Telrerex.Game
{
    public class Button
    {
        public object parent;

        public Box box;
        public Label label;

        public bool centered;
        public bool visible = true;
        public bool enabled = true;
        
        public Vector2 textOffset;

        public Color boxNormal = new Color(89, 89, 89) * 0.6f;
        public Color boxHovered = new Color(28, 28, 28) * 0.6f;
        public Color boxDisabled = new Color(89, 89, 89) * 0.2f;

        public Color textNormal = Color.White * 0.9f;
        public Color textHovered = Color.White * 0.9f;
        public Color textDisabled = Color.White * 0.4f;

        public float opacity = 1;

        /// <summary>
        /// Starts as an empty delegate, so TriggerClick works without a handler being assigned;
        /// TriggerClick still checks for null in case it is later set to null.
        /// </summary>
        public Action<Button> OnButtonClick = delegate(Button e) { };

        public Button(Texture2D texture, SpriteFont font, string text, Vector2 position, Vector2 textOffset, int width = -1, int height = -1, bool centered = false)
        {
            this.textOffset = textOffset;
            this.centered = centered;

            this.label = new Label(font, text);

            // A width or height of -1 sizes the box to the label's measured text, so a label 40
            // wide with the default width gives a box 40 wide.
            this.box = new Box(texture, (int)position.X, (int)position.Y, width == -1 ? (int)this.label.Width : width, height == -1 ? (int)this.label.Height : height, this.boxNormal);

            // Places the label inside the newly built box.
            this.UpdateText(text);
        }

        public void UpdateTextPosition()
        {
            this.label.Text = this.label.Text;

            // Horizontally the text is either centered or inset 20 pixels from the left edge, and
            // vertically it is always centered; textOffset is added last. Example: a box at left
            // 100, width 200, with an 80-wide label gives x 160 when centered and 120 otherwise.
            this.label.Position = new Vector2(this.box.Left + (int)(this.centered? (this.box.Width - this.label.Width) / 2 : 20), this.box.Top + (int)((this.box.Height - this.label.Height) / 2)) + this.textOffset;
        }

        public void UpdateText(string text)
        {
            this.label.Text = text;

            this.UpdateTextPosition();
        }

        public bool Hovered(Rectangle mousePosition, bool force = false)
        {
            if (this.enabled)
            {
                // force marks the button as hovered whatever the mouse does, but only if it is
                // enabled.
                bool hovered = this.box.Rectangle.Intersects(mousePosition) || force;

                this.box.Color = hovered ? this.boxHovered : this.boxNormal;
                this.label.Color = hovered ? this.textHovered : this.textNormal;

                return hovered;
            }
            
            // A disabled button always shows the disabled palette and never reports a hover.
            this.box.Color = this.boxDisabled;
            this.label.Color = this.textDisabled;

            return false;
        }

        public bool Clicked(Input input, bool extra = false)
        {
            // With extra set, an enabled button counts as clicked without any mouse test, and
            // short-circuiting skips Hovered, so its colors are not refreshed on that call.
            // Otherwise the mouse must hover the box and Input.Clicked must accept the box
            // rectangle.
            bool clicked = (this.enabled && extra) || (this.Hovered(input.MouseScreenRect) && input.Clicked(this.box.Rectangle) && this.enabled);

            if (clicked)
                this.TriggerClick();

            return clicked;
        }

        public void TriggerClick()
        {
            if (this.OnButtonClick != null)
                this.OnButtonClick(this);
        }

        public Vector2 Position
        {
            get
            {
                return this.box.Position;
            }
            set
            {
                // This setter and the ones below move or resize the box and then reposition the
                // label, so the two stay aligned.
                this.box.Position = value;

                this.UpdateTextPosition();
            }
        }

        public int X
        {
            get
            {
                return (int)this.box.Left;
            }
            set
            {
                this.box.Left = value;
                this.UpdateTextPosition();
    	    }
        }

        public int Y
        {
            get
            {
                return (int)this.box.Top;
            }
            set
            {
                this.box.Top = value;
                this.UpdateTextPosition();
            }
        }

        public int Width
        {
            get
            {
                return (int)this.box.Width;
            }
            set
            {
                this.box.Width = value;
                this.UpdateTextPosition();
            }
        }

        public int Height
        {
            get
            {
                return (int)this.box.Height;
            }
            set
            {
                this.box.Height = value;
                this.UpdateTextPosition();
            }
        }

        public int Right
        {
            get
            {
                return (int)this.box.Right;
            }
        }

        public int Bottom
        {
            get
            {
                return (int)this.box.Bottom;
            }
        }

        public void Draw(SpriteBatch batch)
        {
            // Only drawing checks visible; Hovered and Clicked still respond on a hidden button.
            if (!this.visible)
                return;

            // The box is drawn first so the label lands on top of it.
            this.box.Draw(batch, this.opacity);
            this.label.Draw(batch, this.opacity);
        }
    }
}
