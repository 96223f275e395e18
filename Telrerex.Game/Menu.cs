/*
 * A vertical, scrolling list of MenuItem entries with a title label above and a wrapped tip label
 * below. Refresh turns the public style fields and screen size into a layout and then calls
 * Scroll. Scroll picks the visible window [itemStart, itemEnd), positions those items and decides
 * whether the arrows and scroll bar are needed. UpdateInput turns keys, wheel, arrow clicks and
 * mouse hover into selection changes through ChangeCurrentItem, which blurs the old item, focuses
 * the new one and updates the tip. It then forwards input to the current item. Change style fields
 * before calling Refresh, or they have no effect.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;
using Telrerex.Game.Core;

namespace Telrerex.Game {
	public class Menu : IDisposable {

		public Label title, tip;
		public Manager manager;

		/// <summary>
		/// itemStart is inclusive and itemEnd exclusive; itemTotalHeight is the sum of every item's
		/// height plus its top and bottom padding.
		/// </summary>
		int itemStart, itemEnd, itemTotalHeight;
		/// <summary>
		/// -1 means no selection, and Scroll then shows no items at all.
		/// </summary>
		int itemCurrent = -1;
		int limitWidth, limitHeight;
		/// <summary>
		/// scrollBarItem is the average item height, scrollBarScale is content height per track
		/// pixel, scrollBarTime is the seconds left before the bar fades, and scrollBarTOpc is the
		/// bar's opacity.
		/// </summary>
		float scrollBarScale, scrollBarTime, scrollBarTOpc, scrollBarItem;
		public bool visible = true;
		/// <summary>
		/// arrows is set by Scroll and is true only when items exist above or below the visible
		/// window.
		/// </summary>
		bool input, arrows;

		Vector2 itemPositionStart = Vector2.Zero;
		Vector2 positionArrowUp = Vector2.Zero, positionArrowDown = Vector2.Zero;
		Rectangle hitboxArrowUp = new Rectangle(0, 0, 40, 24), hitboxArrowDown = new Rectangle(0, 0, 40, 24);
		Rectangle scrollBar = Rectangle.Empty, scrollBarOverall = Rectangle.Empty;
		Color colorArrowUp, colorArrowDown;

		public Color colorTitle = Color.White * 1f;
		public Color colorTip = Color.Gray * 0.8f;
		public Color colorScrollBar = Color.White * 0.15f;
		public Color colorScrollBarOverall = Color.White * 0.02f;

		public Color optionNormal = Color.White * 0.6f;
		public Color optionHovered = Color.White * 0.8f;
		public Color optionSelected = Color.White * 1f;
		public Color optionDisabled = Color.Gray * 0.5f;

		public int styleWidth = 660;
		/// <summary>
		/// -1 in styleWidth or styleHeight means fill the screen minus the opposite margins.
		/// </summary>
		public int styleHeight = -1;
		public int positionTop = 70;
		public int positionLeft = 70;
		public int positionRight = 0;
		public int positionBottom = 70;
		public int titlePadding = 10;

		public int itemPaddingLeft = 0;
		public int itemPaddingRight = 0;
		public int itemPaddingTop = 1;
		public int itemPaddingBottom = 0;

		public int scrollBarOffset = 30;
		public int scrollBarWidth = 5;
		public int scrollBarTimeActive = 5;

		public int arrowOffset = 30;
		public Rectangle spriteArrowUp = new Rectangle(0, 16, 32, 16);
		public Rectangle spriteArrowDown = new Rectangle(0, 32, 32, 16);

		public List<MenuItem> items;

		public Keys cancelKey;
		public MenuItem cancelItem, priorityItem;

		/// <summary>
		/// Refresh runs here with no items; Scroll then returns early because itemCurrent is -1.
		/// </summary>
		public Menu(Manager manager, String title, bool input = false) {
			this.manager = manager;
			this.title = new Label(Program.fontTitle, title);
			this.tip = new Label(Program.fontChat, " ");
			this.items = new List<MenuItem>();
			this.input = input;
			Refresh();
		}

		public void Dispose() { }

		public void Refresh() {
			itemTotalHeight = 0;
			foreach(MenuItem item in items)
				itemTotalHeight += item.Rectangle.Height + itemPaddingTop + itemPaddingBottom;
			itemPositionStart = new Vector2(positionLeft, positionTop);
			// For example, styleWidth -1, screen width 1280, positionRight 0 and positionLeft 70
			// give 1210.
			limitWidth = styleWidth > -1 ? styleWidth : manager.Configuration.screenWidth - positionRight - positionLeft;
			limitHeight = styleHeight > -1 ? styleHeight : manager.Configuration.screenHeight - positionBottom - positionTop;
			title.Position = new Vector2(itemPositionStart.X, itemPositionStart.Y);
			title.Color = colorTitle;
			// The tip text is set before placing the tip label, so its height reflects the wrapped
			// line count.
			ChangeCurrentTip(itemCurrent);
			tip.Position = new Vector2(itemPositionStart.X, itemPositionStart.Y + limitHeight - tip.Height);
			tip.Color = colorTip;
			scrollBarOverall.Width = scrollBarWidth;
			// The track runs from below the title to the bottom of the menu area and sits
			// scrollBarOffset pixels to the right of it.
			scrollBarOverall.Height = limitHeight - (int)title.Height - titlePadding;
			scrollBarOverall.X = (int)(itemPositionStart.X + limitWidth - scrollBarWidth + scrollBarOffset);
			scrollBarOverall.Y = (int)(title.Bottom + titlePadding);
			// For example, 20 items totalling 600 px on a 300 px track give scrollBarItem 30 and
			// scrollBarScale 2.
			scrollBarItem = (float)itemTotalHeight / items.Count;
			scrollBarScale = (float)itemTotalHeight / scrollBarOverall.Height;
			scrollBar.Width = scrollBarWidth;
			scrollBar.X = scrollBarOverall.X;
			// The arrows are centred horizontally, arrowOffset above the top edge and below the
			// bottom edge.
			positionArrowUp = new Vector2(itemPositionStart.X + (limitWidth - spriteArrowUp.Width) / 2, itemPositionStart.Y - arrowOffset);
			positionArrowDown = new Vector2(positionArrowUp.X, itemPositionStart.Y + limitHeight - spriteArrowDown.Height + arrowOffset);
			// The 40x24 hitboxes start 4 px up and left of the 32x16 sprites, leaving a 4 px
			// margin on every side.
			hitboxArrowUp = new Rectangle((int)positionArrowUp.X - 4, (int)positionArrowUp.Y - 4, 40, 24);
			hitboxArrowDown = new Rectangle((int)positionArrowDown.X - 4, (int)positionArrowDown.Y - 4, 40, 24);
			// Scroll runs last because it reads the limits, title and scroll-bar values set above.
			Scroll();
		}

		public void Update() {
			foreach (MenuItem item in items)
				item.Update(manager);
			if (arrows && scrollBarTime > 0) {
				scrollBarTime -= Globals.Delta;
				// With scrollBarTimeActive 5, opacity stays 1 until the last second, then falls
				// linearly to 0; the clamp keeps negative times at 0.
				scrollBarTOpc = MathHelper.Clamp(Math.Min(scrollBarTime, 1) / Math.Min(scrollBarTimeActive, 1), 0, 1);
			}
		}

		public void UpdateInput() {
			bool clickUp = false, clickDown = false;
			if (arrows) {
				// The arrows are only clickable while they are shown.
				clickUp = manager.Input.Clicked(hitboxArrowUp);
				clickDown = manager.Input.Clicked(hitboxArrowDown);
				// The up arrow greys out on the first item and the down arrow on the last.
				colorArrowUp = itemCurrent == 0 ? optionDisabled : manager.Input.Hovered(hitboxArrowUp) ? optionSelected : optionNormal;
				colorArrowDown = itemCurrent == items.Count - 1 ? optionDisabled : manager.Input.Hovered(hitboxArrowDown) ? optionSelected : optionNormal;
			}
			// Reset each frame and then set to the item navigated to, hovered or focused.
			priorityItem = null;
			// Here a negative wheel value moves up and a positive one moves down.
			if (manager.Input.KeyPressed(manager.Configuration.KEY_OPTION_UP) || (manager.Input.ScrollWheel < 0 || clickUp)) {
				int prev = ReturnPrevValidIndex(itemCurrent);
				// At the top, ReturnPrevValidIndex returns itemCurrent itself, so no sound or
				// scroll happens.
				if (prev != itemCurrent) {
					priorityItem = items[prev];
					ChangeCurrentItem(prev);
					manager.Sound.PlaySfxCue("Menu_Navigate");
					Scroll(true, manager.Input.ScrollWheel < 0);
				}
				// Shift+Tab that coincides with upward navigation activates a text-input item as
				// if clicked, even when the selection did not move.
				if (manager.Input.KeyDown(Keys.LeftShift) && manager.Input.KeyPressed(Keys.Tab) && items[itemCurrent] is MenuTextInputItem) {
					ChangeCurrentItem(itemCurrent, true);
				}
				// The return skips hover handling and the current item's input for this frame.
				return;
			} else if (manager.Input.KeyPressed(manager.Configuration.KEY_OPTION_DOWN) || manager.Input.ScrollWheel > 0 || clickDown) {
				int next = ReturnNextValidIndex(itemCurrent);
				if (next != itemCurrent) {
					priorityItem = items[next];
					ChangeCurrentItem(next);
					manager.Sound.PlaySfxCue("Menu_Navigate");
					Scroll(true, manager.Input.ScrollWheel > 0);
					if (manager.Input.KeyPressed(Keys.Tab) && items[itemCurrent] is MenuTextInputItem) {
						ChangeCurrentItem(itemCurrent, true);
					}
				}
			} else {
				// Only the visible items are hit-tested.
				for (int i = itemStart; i < itemEnd; i++) {
					MenuItem item = items[i];
					// The colour is reset every frame, then overridden for a hovered or selected
					// item.
					item.Color = item.enabled ? optionNormal : optionDisabled;
					if (manager.Input.MouseScreenRect.Intersects(item.Rectangle)) {
						// The tip follows the pointer only when it moves, so a still mouse does
						// not overwrite the tip chosen by keyboard.
						if (manager.Input.MouseMoved)
							ChangeCurrentTip(i);
						// Hovering the item that is already current neither highlights nor
						// re-selects it.
						if (itemCurrent != i) {
							priorityItem = item;
							item.Color = item.enabled ? optionHovered : optionDisabled;
							if (item.enabled && manager.Input.Clicked(item.Rectangle)) {
								if (input) {
									String typedText = manager.Input.TypedText;
								}
								ChangeCurrentItem(i);
							}
						}
					}
				}
				// The current item receives input only while it lies inside the visible window.
				if (itemCurrent >= itemStart && itemCurrent < itemEnd) {
					MenuItem item = items[itemCurrent];
					MenuItemInputResult result = MenuItemInputResult.None;
					if (item.enabled) {
						item.Color = optionSelected;
						// A hovered item set above keeps priority over the focused one.
						if (priorityItem == null)
							priorityItem = item;
						// The arguments are: clicked, confirm key, pad confirm (always false
						// here), left, right, and whether any key was pressed.
						result = item.Input(
							manager,
							manager.Input.Clicked(item.Rectangle),
							manager.Input.KeyPressed(manager.Configuration.KEY_OPTION_CONFIRM),
							false,
							manager.Input.KeyPressed(manager.Configuration.KEY_OPTION_LEFT),
							manager.Input.KeyPressed(manager.Configuration.KEY_OPTION_RIGHT),
							manager.Input.KeyWasPressed
							);
						// Selected plays the cancel cue when the item is cancelItem, otherwise the
						// confirm cue; any other non-None result plays the navigate cue.
						if (result != MenuItemInputResult.None)
							manager.Sound.PlaySfxCue(result == MenuItemInputResult.Selected ? item == cancelItem ? "Menu_Cancel" : "Menu_Confirm" : "Menu_Navigate");
					}
					// A Prevent result, such as a key-binding item capturing a key, stops the same
					// press from also triggering cancel. Cancel then calls cancelItem with both
					// confirm flags set.
					if (result != MenuItemInputResult.Prevent && cancelItem != null && cancelItem.enabled && (manager.Input.KeyPressed(cancelKey) || manager.Input.RightClicked)) {
						cancelItem.Input(manager, false, true, true, false, false, false);
						manager.Sound.PlaySfxCue("Menu_Cancel");
					}
				}
			}
		}

		/// <summary>
		/// visible only gates drawing; Update and UpdateInput still run.
		/// </summary>
		public void Draw(SpriteBatch batch) {
			if (!visible)
				return;
			for (int i = itemStart; i < itemEnd; i++)
				items[i].Draw(batch);
			title.Draw(batch);
			tip.Draw(batch);
			if (arrows) {
				batch.Draw(manager.textureIconsMenu, positionArrowUp, spriteArrowUp, colorArrowUp);
				batch.Draw(manager.textureIconsMenu, positionArrowDown, spriteArrowDown, colorArrowDown);
				// Scaling by scrollBarTOpc fades both the track and the bar.
				batch.Draw(Globals.TextureBlank, scrollBarOverall, colorScrollBarOverall * scrollBarTOpc);
				batch.Draw(Globals.TextureBlank, scrollBar, colorScrollBar * scrollBarTOpc);
			}
		}

		/// <summary>
		/// Lays out items from itemStart, or from itemCurrent when it is above the window, until
		/// the next one would overflow. When itemCurrent falls below the window, the start moves
		/// down by one and the layout repeats until the current item fits.
		/// </summary>
		public void Scroll(bool scrollBarCalc = true, bool moveDir = false) {
			if (itemCurrent == -1) {
				itemStart = 0;
				itemEnd = 0;
				return;
			}
			int i = 0;
			int start = itemStart;
			int offset = (int)title.Bottom;
			// The usable height excludes the title and tip heights, and items begin titlePadding
			// below the title.
			int height = limitHeight - (int)title.Height - (int)tip.Height;
			int itemOffset = this.titlePadding;
			if (itemCurrent < itemStart)
				start = itemCurrent;
			for (i = start; i < items.Count; i++) {
				MenuItem item = items[i];
				item.UpdateWidth(ItemWidth);
				// The i > start test always places at least the first item, so each recursive pass
				// moves the window and ends once start reaches itemCurrent.
				if (i > start && itemOffset + item.Rectangle.Height > height)
					break;
				item.Position = new Vector2(itemPositionStart.X + itemPaddingLeft, offset + itemOffset);
				itemOffset += item.Rectangle.Height + itemPaddingBottom + itemPaddingTop;
			}
			itemStart = start;
			itemEnd = i;
			// Inner passes skip the scroll-bar step, and the outer call then computes it from the
			// final itemStart and itemEnd fields.
			if (itemCurrent >= itemEnd) {
				itemStart++;
				Scroll(false);
			}
			if (scrollBarCalc && (itemStart > 0 || itemEnd < items.Count)) {
				arrows = true;
				// Using the sizes above (scrollBarItem 30, scrollBarScale 2), 5 visible items give
				// a 75 px bar, and itemStart 4 puts it 60 px down the track, clamped to stay
				// inside it.
				float scrollBarHeight = scrollBarItem * (itemEnd - itemStart);
				float scrollBarOffset = scrollBarItem * itemStart / scrollBarScale;
				scrollBar.Height = (int)(scrollBarHeight / scrollBarScale);
				scrollBar.Y = (int)MathHelper.Clamp(scrollBarOverall.Y + scrollBarOffset, scrollBarOverall.Y, scrollBarOverall.Bottom - scrollBar.Height);
				// Every scroll that overflows shows the bar again at full opacity.
				scrollBarTime = scrollBarTimeActive;
			} else {
				arrows = false;
			}
		}

		public void AddItems(params MenuItem[] items) {
			AddItems(new List<MenuItem>(items));
		}

		public void AddItems(List<MenuItem> items) {
			foreach (MenuItem i in items)
				this.items.Add(i);
			// Only selects an item when nothing is selected; on a list that is still empty,
			// ReturnNextValidIndex(-1) returns -1.
			if (itemCurrent == -1)
				ChangeCurrentItem(ReturnNextValidIndex(-1));
			Refresh();
		}

		public void RemoveItems(params MenuItem[] items) {
			RemoveItems(new List<MenuItem>(items));
		}

		/// <summary>
		/// After removal the selection always resets to the first non-null item.
		/// </summary>
		public void RemoveItems(List<MenuItem> items) {
			foreach (MenuItem i in items)
				if (this.items.Contains(i))
					this.items.Remove(i);
			ChangeCurrentItem(ReturnNextValidIndex(-1));
			Refresh();
		}

		/// <summary>
		/// Skips null entries. If none is found, start is clamped into [0, Count - 1], which yields
		/// -1 for an empty list.
		/// </summary>
		public int ReturnPrevValidIndex(int start) {
			for (int i = start - 1; i > -1; i--)
				if (items[i] != null)
					return i;
			return Math.Min(Math.Max(start, 0), items.Count - 1);
		}

		public int ReturnNextValidIndex(int start) {
			for (int i = start + 1; i < items.Count; i++)
				if (items[i] != null)
					return i;
			return Math.Min(Math.Max(start, 0), items.Count - 1);
		}

		/// <summary>
		/// Blur, Focus and the tip update happen only when the index changes. With click set, an
		/// enabled item also receives a click-and-confirm input even when it was already current.
		/// </summary>
		public void ChangeCurrentItem(int index, bool click = false) {
			if (itemCurrent != index) {
				if (ValidIndex(itemCurrent))
					items[itemCurrent].Blur(manager);
				if (ValidIndex(index))
					items[index].Focus(manager);
				ChangeCurrentTip(index);
			}
			itemCurrent = index;
			if (input) {
				String typedText = manager.Input.TypedText;
			}
			if (click && ValidIndex(index) && items[index].enabled)
				items[index].Input(manager, true, true, true, false, false, false);
		}

		/// <summary>
		/// An invalid index shows str in place of a tip. Otherwise the item's tip is word-wrapped
		/// to the menu width, and the label is re-anchored so its bottom stays on the menu's bottom
		/// as its line count changes.
		/// </summary>
		public void ChangeCurrentTip(int index, String str = " ") {
			if (!ValidIndex(index)) {
				tip.Text = str;
				return;
			}
			MenuItem item = items[index];
			tip.Text = Label.Wrap(tip.Font, item.tip, limitWidth - itemPaddingRight, Label.WrapType.Word) + " ";
			tip.Top = (int)(itemPositionStart.Y + limitHeight - tip.Height);
		}

		private bool ValidIndex(int index) {
			return index >= 0 && index < items.Count;
		}

		/// <summary>
		/// Reflects the window from the last Scroll call.
		/// </summary>
		public bool IsItemVisible(int index) {
			return index >= itemStart && index < itemEnd;
		}

		public int Top {
			get {
				return (int)itemPositionStart.Y;
			}
		}
		public int Left {
			get {
				return (int)itemPositionStart.X;
			}
		}
		public int Right {
			get {
				return (int)itemPositionStart.X + limitWidth;
			}
		}
		public int Bottom {
			get {
				return (int)itemPositionStart.Y + limitHeight;
			}
		}
		public int TitleBottom {
			get {
				return (int)title.Bottom + titlePadding;
			}
		}
		/// <summary>
		/// This width is passed to each item through UpdateWidth during Scroll.
		/// </summary>
		public int ItemWidth {
			get {
				return limitWidth - itemPaddingLeft - itemPaddingRight;
			}
		}

	}
}
