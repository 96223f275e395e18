/*
 * A menu row that binds a keyboard key: it shows a label on the left and the bound key's name
 * right-aligned. The first click or confirm enters editing mode and sets manager.CancelConsole. A
 * later key press is stored as the key name, passed to the change callback, and Prevent is
 * returned so Menu does not also treat that press as cancel. Blur while editing restores the
 * previous name.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Telrerex.Game.Core;
using Telrerex.Game;

namespace Telrerex.Game {
	public class MenuKeyInputItem : MenuItem {

		SpriteFont fontLabel, fontKey;
		Vector2 positionLabel, positionKey;
		String nameLabel, nameKey;
		Color color;
		bool editing;
		String old = "";

		/// <summary>
		/// Called only after a key is captured or cleared, not when Blur cancels editing.
		/// </summary>
		public Action<MenuKeyInputItem> change = delegate (MenuKeyInputItem e) { };

		public MenuKeyInputItem(String label, Action<MenuKeyInputItem> change) : base() {
			fontLabel = Telrerex.Game.Program.fontSubtitle;
			fontKey = Telrerex.Game.Program.fontChat;
			this.nameLabel = label;
			this.nameKey = "";
			this.change = change;
			tip = "Press any key to bind it. ESCAPE will unbind the action.";
		}

		public override MenuItemInputResult Input(Manager manager, bool clicked, bool confirmKey, bool confirmPad, bool optionLeft, bool optionRight, bool randomKey) {
			if (!editing && (clicked || confirmKey || confirmPad)) {
				editing = true;
				old = this.nameKey;
				this.nameKey = "Waiting for bind...";
				manager.CancelConsole = true;
				UpdatePosition();
				return MenuItemInputResult.Selected;
			} else if (editing) {
				// Candidate keys come from the previous keyboard state, and KeyPressed then picks
				// the first of them.
				Keys[] keys = manager.Input.KeyboardStatePrev.GetPressedKeys();
				if (keys.Length == 0)
					return MenuItemInputResult.None;
				String keyName = "";
				foreach (Keys key in keys)
					if (manager.Input.KeyPressed(key)) {
					keyName = key.ToString();
						break;
					}
				// The menu's left, right and confirm keys are never captured, so pressing confirm
				// while waiting keeps editing. Escape clears the binding to an empty name.
				if (keyName != "" && !optionLeft && !optionRight && !confirmKey) {
					this.nameKey = keyName != "Escape" ? keyName : "";
					editing = false;
					change(this);
					manager.CancelConsole = false;
					UpdatePosition();
					return MenuItemInputResult.Prevent;
				}
			}
			return MenuItemInputResult.None;
		}

		/// <summary>
		/// Restores the name saved in old and clears CancelConsole without invoking change.
		/// </summary>
		public override void Blur(Manager manager) {
			if (editing) {
				editing = false;
				this.nameKey = old;
				manager.CancelConsole = false;
				UpdatePosition();
			}
			base.Blur(manager);
		}

		public override void Draw(SpriteBatch batch) {
			batch.DrawString(fontLabel, nameLabel, positionLabel, color);
			batch.DrawString(fontKey, nameKey, positionKey, color);
		}

		public override Vector2 Position {
			get {
				return positionLabel;
			}
			set {
				this.positionLabel = new Vector2(value.X + paddingLeft, value.Y + paddingTop);
				// Right-aligns the key text: its X is the label's X plus the row width minus the
				// text width, 5 px lower than the label.
				this.positionKey = new Vector2(positionLabel.X + (Size.X - fontKey.MeasureString(nameKey).X), positionLabel.Y + 5f);
			}
		}

		public override Vector2 Size {
			get {
				Vector2 sizeLabel = fontLabel.MeasureString(nameLabel);
				// The width comes from the base class's intWidth less horizontal padding; the
				// height is that of the label text.
				return new Vector2(intWidth - paddingHorizontal, sizeLabel.Y);
			}
		}

		public override Color Color {
			get {
				return color;
			}
			set {
				color = value;
			}
		}

		public string Label {
			get {
				return this.nameLabel.Trim();
			}
		}

		public string Value {
			get {
				return this.nameKey.Trim();
			}
			// Calls UpdatePosition, as every other change to nameKey in this class does.
			set {
				this.nameKey = value;
				UpdatePosition();
			}
		}

	}
}
