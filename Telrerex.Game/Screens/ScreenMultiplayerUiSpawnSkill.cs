/*
 * Lets the player switch to one of the enabled skills. Each item carries its Skill in tag;
 * choosing it sends an equipment request that keeps the current weapons and grenade and changes
 * only the skill. Update counts how many players use each skill, and how many of them share the
 * local player's team. It also disables the item for the current skill and shows that skill's
 * wrapped description beside the menu.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Telrerex.Engine;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Server;
using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerUiSpawnSkill : ScreenMultiplayerUiBase
	{
		Box boxMain;
		Menu menuMain;
		Label descriptionMain;
		List<MenuItem> itemSkills;

		/// <summary>
		/// Records which skill's description is shown; 255 makes the next Update rebuild it.
		/// </summary>
		byte currentSkill = 255;

		public ScreenMultiplayerUiSpawnSkill(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		public override void LoadContent()
		{
			CanFocus = true;

			// interface
			boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

			menuMain = new Menu(Manager, "Change Skill", false);
			menuMain.styleWidth = 300;

			menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
			menuMain.cancelItem = new MenuStandardItem("Back", delegate {
				Group.CloseLast(true);
			}) { paddingVertical = 20, tip = "Goes back to the previous screen." };

			ReloadInterface();

			base.LoadContent();
		}

		public override void ReloadInterface()
		{
			boxMain.Height = Manager.Configuration.screenHeight;

			menuMain.Refresh();

			descriptionMain = new Label(Program.fontSubtitle, " ") { Color = Color.White * 0.3f };
			currentSkill = 255;

			Vector2 defaultIconSize = new Vector2(32, 32);

			// skill items

			if (menuMain.items.Count > 0)
				menuMain.RemoveItems(itemSkills);

			itemSkills = new List<MenuItem>();

			foreach (Skill skill in screenDefault.skills)
				if (skill.enabled)
				{
					MenuInfoItem item = new MenuInfoItem(skill.name, " ", delegate(MenuItem obj)
					{
						MenuInfoItem option = obj as MenuInfoItem;
						Skill skillNew = option.tag as Skill;

						// Disabled at once, but Update recomputes enabled on every frame, so the
						// item comes back unless the player's skill has changed to it.
						obj.enabled = false;

						screenDefault.network.SendEquipmentRequest(
							screenDefault.player.weaponPrimary,
							screenDefault.player.weaponSecondary,
							screenDefault.player.grenade,
							skillNew.gID
						);
					}) { tag = skill, tip = "Choose this skill.", IconTexture = screenDefault.textureIcons, IconSpritePosition = skill.iconSprite, IconSpriteSize = defaultIconSize, IconSize = defaultIconSize };
					itemSkills.Add(item);
				}

			itemSkills.Add(menuMain.cancelItem);
			menuMain.AddItems(itemSkills);

			menuMain.Update();
			menuMain.Scroll(true, false);
			Update(new GameTime());
		}

		public override void Update(GameTime gameTime)
		{
			menuMain.Update();

			// Both arrays are indexed by skill id and sized by the skill count. The local player
			// is added after the loop over network.players.
			int[] count = new int[screenDefault.skills.Count];
			int[] countSame = new int[screenDefault.skills.Count];

			foreach (KeyValuePair<byte, Player> pair in screenDefault.network.players)
			{
				count[pair.Value.skill]++;
				if (pair.Value.team == screenDefault.player.team)
					countSame[pair.Value.skill]++;
			}
			count[screenDefault.player.skill]++;
			countSame[screenDefault.player.skill]++;

			foreach (MenuItem item in itemSkills)
				if (item is MenuInfoItem)
				{
					MenuInfoItem info = (MenuInfoItem)item;
					if (info.tag != null && info.tag is Skill)
					{
						Skill skill = (Skill)info.tag;
						bool isActiveItem = screenDefault.player.skill == skill.gID;

						// Text and position are rebuilt only when the active skill changes. The
						// text wraps by word at 660 - menuMain.Right pixels, 30 px right of the
						// menu.
						if (isActiveItem && skill.gID != currentSkill)
						{
							descriptionMain.Text = Label.Wrap(descriptionMain.Font, skill.description, 660 - menuMain.Right, Label.WrapType.ByWord);
							descriptionMain.Left = menuMain.Right + menuMain.scrollBarOffset + 30;
							descriptionMain.Top = menuMain.TitleBottom;

							currentSkill = skill.gID;
						}

						// Outside Deathmatch, 3 users with 1 on the local team shows "3 players
						// using (on team: 1)"; Deathmatch leaves out the team part.
						info.Info = string.Format("{0} player{1} using {2}", count[skill.gID], count[skill.gID] != 1 ? "s" : "", screenDefault.world.mode != GameMode.Deathmatch ? string.Format("(on team: {0})", countSame[skill.gID]) : "");
						info.enabled = !isActiveItem && skill.enabled;
					}
				}
		}

		public override void UpdateInput(GameTime gameTime)
		{
			menuMain.UpdateInput();
		}

		public override void DrawScreen(GameTime gameTime)
		{
			Manager.Batch.Begin();

			boxMain.Draw(Manager.Batch);

			menuMain.Draw(Manager.Batch);
			
			descriptionMain.Draw(Manager.Batch);
			
			Manager.Batch.End();
		}
	}
}
