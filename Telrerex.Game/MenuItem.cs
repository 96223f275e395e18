/*
 * Provides the entries of an in-game menu: an abstract base holds padding, an optional fixed
 * width, focus and blur callbacks and a hover tip, and subclasses provide static labels, buttons,
 * icon-plus-info rows, server-list rows, left/right option pickers and text inputs. The owner
 * resolves intWidth through UpdateWidth, then assigns Position, whose subclass setter adds the
 * left/top padding and lays out child labels relative to that point. Size derives its width from
 * intWidth minus horizontal padding, so every text setter that wraps to Size.X needs the width set
 * first, and then calls UpdatePosition to relayout. Input receives already-evaluated button flags
 * and reports the outcome as a MenuItemInputResult.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Telrerex.Game.Core;

namespace Telrerex.Game
{
	/// <summary>
	/// Base for every menu entry; subclasses supply layout through Position and Size, tint through
	/// Color and behaviour through Input.
	/// </summary>
	public abstract class MenuItem
	{
		public bool enabled = true;
		/// <summary>
		/// Default to no-ops so Focus and Blur can invoke them without a null check unless a caller
		/// assigns null.
		/// </summary>
		public Action focus = () => { },
					  blur = () => { };
		/// <summary>
		/// A negative width means "take whatever UpdateWidth is given"; any non-negative value pins
		/// the item to that width.
		/// </summary>
		public float paddingLeft = 0,
					 paddingTop = 5,
					 paddingRight = 0,
					 paddingBottom = 5,
					 width = -1;
		/// <summary>
		/// Resolved pixel width read by every subclass Size getter; it stays 0 until UpdateWidth is
		/// called.
		/// </summary>
		public int intWidth;
		public object tag = new object();
		/// <summary>
		/// Hover text for the entry; MenuServerItem fills it with "IP host:port".
		/// </summary>
		public string tip = "";

		/// <summary>
		/// Getter returns the sum of both sides but the setter assigns the value to each side, so
		/// setting 4 and then reading gives 8.
		/// </summary>
		public float paddingHorizontal
		{
			get { return paddingLeft + paddingRight; }
			set { paddingLeft = value; paddingRight = value; }
		}

		public float paddingVertical
		{
			get { return paddingTop + paddingBottom; }
			set { paddingTop = value; paddingBottom = value; }
		}

		/// <summary>
		/// Outer box of the item: the inner position moved back by the left/top padding, grown by
		/// both paddings on each axis.
		/// </summary>
		public Rectangle Rectangle
		{ get { return new Krypton.Common.BoundingRect(this.Position.X - paddingLeft, this.Position.Y - paddingTop, this.Size.X + paddingHorizontal, this.Size.Y + paddingVertical).ToRectangle(); } } // Using Rectangle here is bad practice because through extensive use of it, it rounds the floats causing misaligned elements

		public abstract Vector2 Position { get; set; }

		public abstract Vector2 Size { get; }

		public abstract Color Color { get; set; }

		public virtual void Focus(Manager manager)
		{ this.focus(); }

		public virtual void Blur(Manager manager)
		{ this.blur(); }

		public virtual void Update(Manager manager)
		{ ; }

		public abstract MenuItemInputResult Input(Manager manager, bool clicked, bool confirmKey, bool confirmPad, bool optionLeft, bool optionRight, bool randomKey);

		public virtual void Draw(SpriteBatch batch)
		{ ; }

		/// <summary>
		/// Re-applies the current outer corner through the subclass setter, which adds the padding
		/// back, so child labels are re-laid out in place. Example: inner Y 45 with paddingTop 5
		/// gives Rectangle.Y 40, and the setter puts the inner Y back at 45.
		/// </summary>
		public void UpdatePosition()
		{ Position = new Vector2(this.Rectangle.X, this.Rectangle.Y); }

		/// <summary>
		/// Example: width -1 with val 300 gives intWidth 300, while width 250.7 ignores val and
		/// truncates to 250.
		/// </summary>
		public void UpdateWidth(int val)
		{
			if (width < 0)
				intWidth = val;
			else
				intWidth = (int)width;
		}
	}

	/// <summary>
	/// Static caption; Input always returns None, so it never reports selection or change.
	/// </summary>
	public class MenuLabelItem : MenuItem
	{
		private Engine.Interface.Label label; // Used for rendering
		private Color color;

		public MenuLabelItem(string name)
		{
			// Gray scaled by 0.8, which dims every channel including alpha.
			this.color = Color.Gray * 0.8f;
			this.label = new Engine.Interface.Label(Program.fontSubtitle, name) { Color = this.color };
		}

		public override MenuItemInputResult Input(Manager manager, bool clicked, bool confirmKey, bool confirmPad, bool optionLeft, bool optionRight, bool randomKey)
		{
			return MenuItemInputResult.None;
		}

		public override void Draw(SpriteBatch batch)
		{
			this.label.Draw(batch);
		}

		public override Vector2 Position
		{
			get { return this.label.Position; }
			// Stores the inner position in the label itself, so the getter returns the padded
			// point that Rectangle later subtracts the padding from.
			set { this.label.Position = new Vector2(value.X + paddingLeft, value.Y + paddingTop); }
		}

		public override Vector2 Size
		{ get { return new Vector2(this.intWidth - paddingHorizontal, this.label.Height); } }

		public override Color Color
		{
			get { return this.color; }
			set { this.color = value; }
		}

		public string Label
		{
			get { return this.label.Text; }
			// Wraps to the current inner width with centered alignment, so intWidth must already
			// be resolved, then relayouts.
			set { this.label.Text = Engine.Interface.Label.Wrap(this.label.Font, value, (int)this.Size.X, Telrerex.Engine.Interface.Label.WrapType.Center, true, true); this.UpdatePosition(); }
		}
	}

	/// <summary>
	/// Clickable entry that runs its select action on a click, confirm key or confirm pad press and
	/// reports Selected.
	/// </summary>
	public class MenuStandardItem : MenuItem
	{
		private Engine.Interface.Label label; // Used for rendering
		public Action select = () => { };

		public MenuStandardItem(string name, Action select)
		{
			this.select = select;
			this.label = new Engine.Interface.Label(Program.fontSubtitle, name);
		}

		public override MenuItemInputResult Input(Manager manager, bool clicked, bool confirmKey, bool confirmPad, bool optionLeft, bool optionRight, bool randomKey)
		{
			if (clicked || confirmKey || confirmPad)
			{ this.select();
				return MenuItemInputResult.Selected; }
			else
				return MenuItemInputResult.None;
		}

		public override void Draw(SpriteBatch batch)
		{ this.label.Draw(batch); }

		public override Vector2 Position
		{
			get { return this.label.Position; }
			set { this.label.Position = new Vector2(value.X + paddingLeft, value.Y + paddingTop); }
		}

		public override Vector2 Size
		{ get { return new Vector2(this.intWidth - paddingHorizontal, this.label.Height); } }

		public override Color Color
		{
			get { return this.label.Color; }
			set { this.label.Color = value; }
		}

		public string Label
		{
			get { return this.label.Text; }
			set { this.label.Text = Engine.Interface.Label.Wrap(this.label.Font, value, (int)this.Size.X, Telrerex.Engine.Interface.Label.WrapType.Middle, true, true); this.UpdatePosition(); }
		}
	}

	/// <summary>
	/// Entry with a title line, a smaller info line under it and an optional icon to their left;
	/// selecting it passes the item itself to the callback.
	/// </summary>
	public class MenuInfoItem : MenuItem
	{
		private Engine.Interface.Label labelTitle,
									   labelInfo;
		private Texture2D iconTexture;
		private Rectangle iconPosition = Rectangle.Empty,
						  iconSprite = Rectangle.Empty;
		private Vector2 position;
		private Color iconColor = Color.White;
		public Action<MenuItem> select = (_) => { };

		public MenuInfoItem(string name, string info, Action<MenuItem> select)
		{
			this.select = select;
			this.labelTitle = new Engine.Interface.Label(Program.fontSubtitle, name);
			this.labelInfo = new Engine.Interface.Label(Program.fontChat, info);
		}

		public override MenuItemInputResult Input(Manager manager, bool clicked, bool confirmKey, bool confirmPad, bool optionLeft, bool optionRight, bool randomKey)
		{
			if (clicked || confirmKey || confirmPad)
			{ this.select(this);
				return MenuItemInputResult.Selected; }
			else
				return MenuItemInputResult.None;
		}

		public override void Draw(SpriteBatch batch)
		{
			if (this.iconTexture != null)
				batch.Draw(iconTexture, this.iconPosition, this.iconSprite, this.iconColor);

			this.labelTitle.Draw(batch);
			this.labelInfo.Draw(batch);
		}

		public override Vector2 Position
		{
			get { return this.position; }
			set
			{
				this.position = new Vector2(value.X + paddingLeft, value.Y + paddingTop);
				// The title is pushed right by the icon width plus a 5 px gap only when an icon
				// size is set. Example: inner X 10 with a 32-wide icon puts the title at X 47.
				this.labelTitle.Position = new Vector2(this.position.X + (this.iconPosition.Width > 0 ? this.iconPosition.Width + 5 : 0), this.position.Y);
				// The info line starts at the title's left edge, 2 px below its bottom.
				this.labelInfo.Position = new Vector2(this.labelTitle.Left, this.labelTitle.Bottom + 2);
				// The icon's destination rectangle is anchored at the inner top-left, truncated to
				// whole pixels.
				this.iconPosition.X = (int)this.position.X;
				this.iconPosition.Y = (int)this.position.Y;
			}
		}

		public override Vector2 Size
		{ get {
				float height = (this.labelTitle.Height + this.labelInfo.Height + 2);
				return new Vector2(this.intWidth - paddingHorizontal, this.iconPosition.Height > height ? this.iconPosition.Height : height); } }

		public override Color Color
		{
			get { return this.labelTitle.Color; }
			// One colour tints both labels and the icon.
			set { this.labelTitle.Color = value; this.labelInfo.Color = value; this.iconColor = value; }
		}

		public string Label
		{
			get { return this.labelTitle.Text; }
			set { this.labelTitle.Text = Engine.Interface.Label.Wrap(this.labelTitle.Font, value, (int)this.Size.X, Telrerex.Engine.Interface.Label.WrapType.Middle, true, true); this.UpdatePosition(); }
		}

		public string Info
		{
			get { return this.labelInfo.Text; }
			set { this.labelInfo.Text = Engine.Interface.Label.Wrap(this.labelInfo.Font, value, (int)this.Size.X, Telrerex.Engine.Interface.Label.WrapType.Middle, true, true); this.UpdatePosition(); }
		}

		/// <summary>
		/// Setting the texture triggers no relayout; the title offset depends only on
		/// IconPosition's width, and Draw skips the icon while the texture is null.
		/// </summary>
		public Texture2D IconTexture
		{
			get { return this.iconTexture; }
			set { this.iconTexture = value; }
		}

		public Rectangle IconPosition
		{
			get { return this.iconPosition; }
			// Assigning the whole rectangle also sets the icon's width, which shifts the title on
			// the relayout.
			set { this.iconPosition = value; this.UpdatePosition(); }
		}

		public Rectangle IconSprite
		{
			get { return this.iconSprite; }
			set { this.iconSprite = value; this.UpdatePosition(); }
		}

		public Vector2 IconSize
		{
			get { return new Vector2(this.iconPosition.Width, this.iconPosition.Height); }
			// Changes the drawn icon size, truncated to ints; the width feeds the title offset in
			// Position.
			set { this.iconPosition.Width = (int)value.X; this.iconPosition.Height = (int)value.Y; this.UpdatePosition(); }
		}

		public Vector2 IconSpriteSize
		{
			get { return new Vector2(this.iconSprite.Width, this.iconSprite.Height); }
			set { this.iconSprite.Width = (int)value.X; this.iconSprite.Height = (int)value.Y; this.UpdatePosition(); }
		}

		public Vector2 IconSpritePosition
		{
			get { return new Vector2(this.iconSprite.X, this.iconSprite.Y); }
			set { this.iconSprite.X = (int)value.X; this.iconSprite.Y = (int)value.Y; this.UpdatePosition(); }
		}
	}

	/// <summary>
	/// One row of a server browser: name and map on the left, player slots and ping right-aligned
	/// with status icons, plus a lock icon when a password is required.
	/// </summary>
	public class MenuServerItem : MenuItem
	{
		private Texture2D textureIconsMenu;
		private Engine.Interface.Label labelName,
									   labelMap,
									   labelSlots,
									   labelPing;
		/// <summary>
		/// Source rectangles in the shared icon sheet; ChangeServerPing moves spriteIconPing's X to
		/// choose a ping-quality icon.
		/// </summary>
		private Rectangle spriteIconPassword = new Rectangle(48, 16, 16, 16),
						  spriteIconSlots = new Rectangle(32, 16, 16, 16),
						  spriteIconPing = new Rectangle(32, 0, 16, 16);
		private Vector2 position,
						positionIconPassword,
						positionIconSlots,
						positionIconPing;
		private bool hasPassword;
		/// <summary>
		/// Raw values kept for the read-only properties, because the name label may hold a cut-off
		/// version of the text.
		/// </summary>
		private string originalName = "n/a", originalMap = "n/a";
		private int originalSlots = -1, originalPing = -2;
		public Action<MenuServerItem> select = (MenuServerItem e) => { };
		public System.Net.IPEndPoint endPoint;

		public MenuServerItem(Texture2D textureIconsMenu, Action<MenuServerItem> select)
		{
			this.textureIconsMenu = textureIconsMenu;
			// Sets top and bottom padding to 4 each, replacing the base default of 5.
			this.paddingVertical = 4;
			this.labelName = new Engine.Interface.Label(Program.fontSubtitle, "n/a");
			this.labelMap = new Engine.Interface.Label(Program.fontChat, "n/a");
			this.labelSlots = new Engine.Interface.Label(Program.fontChat, "n/a");
			this.labelPing = new Engine.Interface.Label(Program.fontChat, "n/a");
			this.select = select;
		}

		public override MenuItemInputResult Input(Manager manager, bool clicked, bool confirmKey, bool confirmPad, bool optionLeft, bool optionRight, bool randomKey)
		{
			if (clicked || confirmKey || confirmPad)
			{ this.select(this);
				return MenuItemInputResult.Selected; }
			else
				return MenuItemInputResult.None;
		}

		public override void Draw(SpriteBatch batch)
		{
			this.labelName.Draw(batch);
			this.labelMap.Draw(batch);
			this.labelSlots.Draw(batch);
			this.labelPing.Draw(batch);

			// Slot and ping icons take their labels' dimmed colour; the password icon reuses the
			// ping colour.
			batch.Draw(this.textureIconsMenu, this.positionIconSlots, this.spriteIconSlots, this.labelSlots.Color);
			batch.Draw(this.textureIconsMenu, this.positionIconPing, this.spriteIconPing, this.labelPing.Color);

			if (this.hasPassword)
				batch.Draw(this.textureIconsMenu, this.positionIconPassword, this.spriteIconPassword, this.labelPing.Color);
		}

		public override Vector2 Position
		{
			get { return this.position; }
			set
			{
				this.position = new Vector2(value.X + paddingLeft, value.Y + paddingTop);
				// Name and map are indented 26 px, which leaves the strip where the password icon
				// is drawn (Left - 26 equals the inner X).
				this.labelName.Position = new Vector2(this.position.X + 26, this.position.Y);
				this.labelMap.Position = new Vector2(this.position.X + 26, this.labelName.Bottom);
				// Right-aligned with 21 px left free: a 5 px gap plus the 16 px icon drawn after
				// the label, so the icon's right edge lands exactly on the inner right edge.
				this.labelSlots.Position = new Vector2(this.position.X + this.Size.X - this.labelSlots.Width - 21, this.position.Y + 4);
				this.labelPing.Position = new Vector2(this.position.X + this.Size.X - this.labelPing.Width - 21 , this.labelSlots.Bottom + 4);
				this.positionIconPassword = new Vector2(this.labelName.Left - 26, this.labelName.Top + 5);
				this.positionIconSlots = new Vector2(this.labelSlots.Right + 5, this.labelSlots.Top);
				this.positionIconPing = new Vector2(this.labelPing.Right + 5, this.labelPing.Top);
			}
		}

		public override Vector2 Size
		{ get { return new Vector2(this.intWidth - paddingHorizontal, this.labelName.Height + this.labelMap.Height); } }

		public override Color Color
		{
			get { return this.labelName.Color; }
			// Slots and ping are drawn at 60% of the row colour to rank below name and map.
			set { this.labelName.Color = value; this.labelMap.Color = value; this.labelSlots.Color = value * 0.6f; this.labelPing.Color = value * 0.6f; }
		}

		/// <summary>
		/// Ping codes: -2 shows "pinging..." with sprite X 96, -1 shows "n/a" with sprite X 80.
		/// Otherwise thresholds pick the icon. Example: 120 shows "120 ms" with sprite X 48, and
		/// 200 shows sprite X 64.
		/// </summary>
		public void ChangeServerPing(int ping = -1, bool position = true)
		{
			this.originalPing = ping;
			this.labelPing.Text = ping < 0 ? "n/a" : ping + " ms";
			if (ping == -2)
			{ this.labelPing.Text = "pinging...";
				this.spriteIconPing.X = 96; }
			else if (ping == -1)
				this.spriteIconPing.X = 80;
			else if (ping <= 90)
				this.spriteIconPing.X = 32;
			else if (ping <= 150)
				this.spriteIconPing.X = 48;
			else
				this.spriteIconPing.X = 64;

			// ChangeServerInfo passes false so the relayout waits until every label has its text.
			if (position)
				this.UpdatePosition();
		}

		/// <summary>
		/// Fills the row in one pass. The slots text (for example "3/16", or "n/a" when
		/// slotsCurrent is negative) is set before the name is wrapped, because the name's cut
		/// width is the inner width minus the slots label width minus 80 px.
		/// </summary>
		public void ChangeServerInfo(string ip, int port, string name, string map, int slotsCurrent = -1, int slotsLimit = -1, bool password = false, int ping = -1)
		{
			this.originalName = name;
			this.originalMap = map;
			this.originalSlots = slotsCurrent;
			this.tip = "IP " + ip + ":" + port;
			this.hasPassword = password;
			this.labelSlots.Text = slotsCurrent > -1 ? (slotsCurrent + "/" + slotsLimit) : "n/a";
			this.ChangeServerPing(ping, false);
			this.labelName.Text = Engine.Interface.Label.Wrap(this.labelName.Font, name, (int)(this.Size.X - this.labelSlots.Width - 80), Telrerex.Engine.Interface.Label.WrapType.Cut, true, false);
			this.labelMap.Text = map;
			this.UpdatePosition();
		}

		public string Name { get { return this.originalName; } }
		public string Map { get { return this.originalMap; } }
		public bool Password { get { return this.hasPassword; } }
		public int Slots { get { return this.originalSlots; } }
		public int Ping { get { return this.originalPing; } }
		/// <summary>
		/// Sort key that puts pending or unknown pings (negative) after all measured ones by
		/// substituting 32767.
		/// </summary>
		public int PingOrder { get { return this.originalPing >= 0 ? this.originalPing : short.MaxValue; } }
	}

	/// <summary>
	/// Labelled picker that cycles through a list of values with left/right arrows, keys or clicks,
	/// wrapping at both ends.
	/// </summary>
	public class MenuOptionItem : MenuItem
	{
		private SpriteFont fontLabel, fontOption;
		private Vector2 positionLabel, positionOption;
		private string nameLabel, nameSelectedOption;
		private Color color;
		private Texture2D textureIcons;
		private Rectangle hitboxArrowLeft = new Rectangle(0, 0, 16, 16),
						  hitboxArrowRight = new Rectangle(0, 0, 16, 16),
						  spriteArrowLeft = new Rectangle(0, 0, 16, 16),
						  spriteArrowRight = new Rectangle(16, 0, 16, 16);
		private Vector2 positionArrowLeft = Vector2.Zero,
						positionArrowRight = Vector2.Zero;
		/// <summary>
		/// -1 means no option is selected; AddItems moves it to 0 once values exist.
		/// </summary>
		public int optionCurrent = -1;
		/// <summary>
		/// Width of the widest option text, at least 75, which sets the gap between the two arrows.
		/// </summary>
		public float optionMaxWidth = 75;
		public List<object> options;
		public Action change = () => { };

		public MenuOptionItem(Texture2D textureIcons, string label, Action change)
		{
			this.options = new List<object>();
			this.textureIcons = textureIcons;
			this.fontLabel = Program.fontSubtitle;
			this.fontOption = Program.fontChat;
			this.nameLabel = label;
			this.nameSelectedOption = "Empty";
			this.change = change;
		}

		public override MenuItemInputResult Input(Manager manager, bool clicked, bool confirmKey, bool confirmPad, bool optionLeft, bool optionRight, bool randomKey)
		{
			// Clicks on the enlarged arrow hitboxes count the same as the left/right inputs.
			optionLeft = optionLeft || manager.Input.Clicked(this.hitboxArrowLeft);
			optionRight = optionRight || manager.Input.Clicked(this.hitboxArrowRight);

			// With fewer than two values there is nothing to cycle, so even arrow clicks report
			// None.
			if (this.options.Count < 2) // No options to change
				return MenuItemInputResult.None;

			if (optionLeft && optionRight) // Ignore multiple input
				return MenuItemInputResult.None;

			// Order matters: move the index, refresh the shown text and layout through
			// ChangeOption, and only then notify change, so the callback sees the new Value.
			if (optionLeft)
			{ this.ReturnPrev(); this.ChangeOption(this.optionCurrent); this.change(); return MenuItemInputResult.Changed; }

			if (optionRight)
			{ this.ReturnNext(); this.ChangeOption(this.optionCurrent); this.change(); return MenuItemInputResult.Changed; }

			return MenuItemInputResult.None;
		}

		public override void Draw(SpriteBatch batch)
		{
			batch.DrawString(this.fontLabel, this.nameLabel, this.positionLabel, this.color);
			batch.DrawString(this.fontOption, this.nameSelectedOption, this.positionOption, this.color);
			batch.Draw(this.textureIcons, this.positionArrowLeft, this.spriteArrowLeft, this.color);
			batch.Draw(this.textureIcons, this.positionArrowRight, this.spriteArrowRight, this.color);
		}

		public override Vector2 Position
		{
			get { return this.positionLabel; }
			set
			{
				// Centers the selected text between the arrows. Example: outer X 0, Size.X 400,
				// optionMaxWidth 75 and text 35 wide give optionW 95 and a diff of 30. The right
				// arrow sits at 384, the left at 273, and the text at 319, whose middle (336.5) is
				// the midpoint between the arrows.
				float optionW = this.optionMaxWidth + 20,
					  selectW = this.fontOption.MeasureString(this.nameSelectedOption).X,
					  selectWdiff = (optionW - selectW) / 2;
				this.positionLabel = new Vector2(value.X + paddingLeft, value.Y + paddingTop);
				// Arrows and option text are measured from the outer X (value.X), not the padded
				// label X.
				this.positionOption = new Vector2((int)(value.X + this.Size.X - 16 - optionW + selectWdiff), this.positionLabel.Y + 3);
				this.positionArrowRight = new Vector2(value.X + this.Size.X - 16, this.positionOption.Y + 1);
				this.positionArrowLeft = new Vector2(this.positionArrowRight.X - this.optionMaxWidth - 36, this.positionOption.Y + 1);

				// Because collision areas are unseen common rectangles (not texture bounds), I made this hack out of laziness...
				this.hitboxArrowLeft = new Rectangle((int)this.positionArrowLeft.X - 4, (int)this.positionArrowLeft.Y - 4, 24, 24);
				// Each 24x24 hitbox reaches 4 px past every side of its 16x16 arrow.
				this.hitboxArrowRight = new Rectangle((int)this.positionArrowRight.X - 4, (int)this.positionArrowRight.Y - 4, 24, 24);
			}
		}

		public override Vector2 Size
		{
			get {
				Vector2 labelSize = this.fontLabel.MeasureString(this.nameLabel);
				// Height covers only the label line; the option text sits 3 px lower on the same
				// row.
				return new Vector2(this.intWidth - paddingHorizontal, labelSize.Y); } }

		public override Color Color
		{
			get { return this.color; }
			set { this.color = value; }
		}

		public string Label
		{
			get { return this.nameLabel; }
			set { this.nameLabel = Engine.Interface.Label.Wrap(this.fontLabel, value, (int)this.Size.X, Telrerex.Engine.Interface.Label.WrapType.Middle, true, true); this.UpdatePosition(); }
		}

		public string Value
		{ get { return this.nameSelectedOption.Trim(); } }

		/// <summary>
		/// When the list is not empty, index must be a valid position; with an empty list any index
		/// falls back to "Empty" and -1.
		/// </summary>
		public void ChangeOption(int index)
		{
			if (this.options.Count > 0)
			{ this.nameSelectedOption = this.options[index].ToString();
				this.optionCurrent = index; }
			else
			{ this.nameSelectedOption = "Empty";
				this.optionCurrent = -1; }
			this.UpdatePosition();
		}

		private void ReturnPrev()
		{
			// Clamping first turns -1 or a stale out-of-range index into a valid one before
			// stepping back. Example: with 3 values, 0 becomes -1 and wraps to 2.
			this.optionCurrent = (int)MathHelper.Clamp(this.optionCurrent, 0, this.options.Count - 1);
			this.optionCurrent--;
			if (this.optionCurrent < 0)
				this.optionCurrent = this.options.Count - 1;
		}

		private void ReturnNext()
		{
			// Example: with 3 values, 2 steps to 3 and wraps to 0.
			this.optionCurrent = (int)MathHelper.Clamp(this.optionCurrent, 0, this.options.Count - 1);
			this.optionCurrent++;
			if (this.optionCurrent == this.options.Count)
				this.optionCurrent = 0;
		}

		/// <summary>
		/// Appends values, selects the first when nothing was selected, and recomputes the widest
		/// text over the whole list from the 75 px floor before refreshing the display.
		/// </summary>
		public void AddItems(params object[] items)
		{
			foreach (var item in items)
				this.options.Add(item);
			if (this.optionCurrent == -1) // Avoid bounds error
				this.optionCurrent = 0;
			this.optionMaxWidth = 75; // Reset to find a new biggest max width measurement
			foreach (var item in this.options)
			{
				float tempWidth = this.fontOption.MeasureString(item.ToString()).X;
				if (this.optionMaxWidth < tempWidth)
					this.optionMaxWidth = tempWidth;
			}
			this.ChangeOption(this.optionCurrent);
		}

		/// <summary>
		/// ChangeOption(-1) is safe here because the cleared list takes its "Empty" branch. The
		/// width floor becomes 50 until AddItems raises it back to 75.
		/// </summary>
		public void ResetItems()
		{
			this.options.Clear();
			this.ChangeOption(-1);
			this.optionCurrent = -1;
			this.optionMaxWidth = 50;
		}
	}

	/// <summary>
	/// Labelled single-line text field. A click or confirm key toggles edit mode, and while editing
	/// the typed characters are appended with backspace support, a length limit and optional
	/// masking.
	/// </summary>
	public class MenuTextInputItem : MenuItem
	{
		private SpriteFont fontLabel,
						   fontInput;
		private Vector2 positionLabel,
						positionInput;
		private string nameLabel,
					   nameInput,
					   val = "";
		private Color color;
		public bool masked = false;
		/// <summary>
		/// Maximum length of the stored value for typed input.
		/// </summary>
		public int limit = 100;
		private bool editing = false;
		public string placeholder = "";
		public Action change = () => { },
					  finish = () => { };

		public MenuTextInputItem(string label, Action finish, Action change)
		{
			this.fontLabel = Program.fontSubtitle;
			this.fontInput = Program.fontChat;
			this.nameLabel = label;
			this.nameInput = "";
			this.finish = finish;
			this.change = change;
		}

		public override MenuItemInputResult Input(Manager manager, bool clicked, bool confirmKey, bool confirmPad, bool optionLeft, bool optionRight, bool randomKey)
		{
			// A confirm-pad press does not toggle editing; only a click or the confirm key does.
			if(!this.editing && (confirmKey || clicked))
			{ this.editing = true;
				string typedText = manager.Input.TypedText;
				return MenuItemInputResult.Selected; }
			else if (this.editing && (confirmKey || clicked))
			{ this.editing = false;
				this.finish();
				string typedText = manager.Input.TypedText;

				return MenuItemInputResult.Selected; }
			else if (randomKey && this.editing)
			{ string typed = manager.Input.TypedText.Replace("\n",""); bool changed = false;
				if (typed != "")
					foreach (char e in typed)
						if (e == '\b')
						{ if (this.val.Length > 0)
							{ this.val = this.val.Remove(this.val.Length - 1, 1);
								this.UpdateValue();
								this.change(); }
							changed = true; }
						else if (this.val.Length < this.limit)
						{ this.val += e.ToString().Replace("\n", "").Replace("\t", "").Replace("\r", "").Replace("\b", "").Replace("\\", "");
							if (this.val.Length > this.limit) // Multiple key presses can cause a bigger value than rendered value
								this.val = this.val.Substring(0, this.limit);
							this.UpdateValue();
							this.change();
							changed = true; }
				if (changed) return MenuItemInputResult.Changed;
			}
			else
				return MenuItemInputResult.None;

			return MenuItemInputResult.None;
		}

		public override void Focus(Manager manager)
		{
			string typedText = manager.Input.TypedText;
			base.Focus(manager);
		}

		public override void Blur(Manager manager)
		{
			string typedText = manager.Input.TypedText;
			// Losing focus ends editing and runs finish, whether or not editing was active.
			this.finish();
			this.editing = false;
			base.Blur(manager);
		}

		public override void Draw(SpriteBatch batch)
		{
			batch.DrawString(this.fontLabel, this.nameLabel, this.positionLabel, this.color);
			// The placeholder is drawn at half strength only while the shown value is empty.
			if(this.nameInput.Length == 0 && this.placeholder.Length > 0)
				batch.DrawString(this.fontInput, this.placeholder, this.positionInput, this.color * 0.5f);
			// A trailing underscore marks the caret while editing.
			batch.DrawString(this.fontInput, this.nameInput + (this.editing ? "_" : ""), this.positionInput, this.color);
		}

		public override Vector2 Position
		{
			get { return this.positionLabel; }
			set { this.positionLabel = new Vector2(value.X + paddingLeft, value.Y + paddingTop);
				// The input line sits 5 px below the measured label height.
				this.positionInput = new Vector2(this.positionLabel.X, this.positionLabel.Y + this.fontLabel.MeasureString(this.nameLabel).Y + 5); }
		}

		public override Vector2 Size
		{
			get {
				Vector2 labelSize = this.fontLabel.MeasureString(this.nameLabel),
						inputSize = this.fontInput.MeasureString(this.nameInput + " ");
				return new Vector2(this.intWidth - paddingHorizontal, labelSize.Y + inputSize.Y); } }

		public override Color Color
		{
			get { return this.color; }
			set { this.color = value; }
		}

		public string Label
		{
			get { return this.nameLabel; }
			set { this.nameLabel = Engine.Interface.Label.Wrap(this.fontLabel, value, (int)this.Size.X, Telrerex.Engine.Interface.Label.WrapType.Middle, true, true); this.UpdatePosition(); }
		}

		public string Value
		{
			get { return this.val.Trim(); }
			// Assigns directly, without the length limit or character filtering that typed input
			// goes through.
			set { this.val = value; this.UpdateValue(); this.UpdatePosition(); }
		}

		/// <summary>
		/// Masking shows one asterisk per character, so "abc" displays as "***" while val keeps the
		/// real text; the result is wrapped to the inner width.
		/// </summary>
		private void UpdateValue()
		{ this.nameInput = Engine.Interface.Label.Wrap(this.fontInput, this.masked ? new string('*', this.val.Length) : this.val, (int)this.Size.X, Telrerex.Engine.Interface.Label.WrapType.Middle, true, true); }
	}
}
