/*
 * Gun race HUD strip. It draws one frame per weapon in the race sequence, centred along the top,
 * and highlights the local player's current level. On each frame it shows how many players hold
 * that weapon, with a level and progress line beneath. ReloadInterface builds the frames from the
 * weapon list and the screen width, so it must run again if either changes. Update rebuilds the
 * count labels every frame by tallying each player's primary weapon.
 */
using System.Collections.Generic;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Server;
using Telrerex.Game.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerUiModeGunRace : ScreenMultiplayerUiBase
	{
		List<Box> boxes;
		List<Label> labels;
		Label labelMain;

		public ScreenMultiplayerUiModeGunRace(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		public override void LoadContent()
		{
			AddVisibilityCommand("draw.screen.gunrace");

			ReloadInterface();

			base.LoadContent();
		}

		public override void ReloadInterface()
		{
			boxes = new List<Box>();
			labels = new List<Label>();

			// Frames step 26 px apart. Ten weapons span 260 px, so on an 800 px screen the strip
			// starts at (800 - 260) / 2 + 6 = 276. Each 32 px frame is then drawn 8 px left of its
			// slot.
			Vector2 boxPosition = new Vector2((Manager.Configuration.screenWidth - screenDefault.network.gunRaceWeapons.Count * 26) / 2 + 6, 20);
			// Every frame uses the same 32x24 region of the menu icon texture.
			Rectangle spriteFrame = new Rectangle(224, 24, 32, 24);
			Color colorDefault = Color.Gray;

			for (int i = 0, l = screenDefault.network.gunRaceWeapons.Count; i < l; i++)
			{
				boxes.Add(new Box(Manager.textureIconsMenu, boxPosition + new Vector2(26 * i - 8, 0), 32, 24, colorDefault)
				{
					Sprite = spriteFrame
				});
			}

			// Its x position is set in Update, once the text and therefore its width are known.
			labelMain = new Label(Program.fontChat, "0")
			{
				Shadow = true,
				Position = new Vector2(0, 48),
				Opacity = 0.4f,
			};
		}

		public override void Update(GameTime gameTime)
		{
			labels.Clear();
			// Maps weapon id to the number of players holding it, built fresh each frame.
			Dictionary<byte, byte> weapons = new Dictionary<byte, byte>();

			foreach (KeyValuePair<byte, Player> pair in screenDefault.network.players)
			{
				CheckLevel(pair.Value, weapons);
			}

			// The local player is tallied separately from network.players.
			CheckLevel(screenDefault.player, weapons);

			// Levels count from 1, so level 1 highlights the frame at index 0.
			int index = 0, levelIndex = screenDefault.player.level - 1;
			foreach (GunRaceWeapon weapon in screenDefault.network.gunRaceWeapons)
			{
				// boxes was built from the same list in the same order, so index pairs each frame
				// with its weapon.
				Box box = boxes[index];

				box.Opacity = index == levelIndex ? 0.7f : 0.25f;

				if (weapons.ContainsKey(weapon.id))
				{
					// The count is centred in its frame and takes the frame's opacity, so the
					// current level's count stands out.
					Label label = new Label(Program.fontConsolas, weapons[weapon.id].ToString());

					label.Position = new Vector2(
					   box.Left + (box.Width - label.Width) / 2,
					   box.Top + (box.Height - label.Height) / 2 + 1
					);

					label.Color = Color.White * box.Opacity;

					labels.Add(label);
				}

				index++;
			}

			// For example, level 3 with levelSub 1 and levelLim 2 reads "Level 3 (1/2)". The label
			// is then recentred for its new width.
			labelMain.Text = "Level " + screenDefault.player.level + " (" + screenDefault.player.levelSub + "/" + screenDefault.player.levelLim + ")";
			labelMain.Left = (Manager.Configuration.screenWidth - labelMain.Width) / 2;
		}

		public override void DrawScreen(GameTime gameTime)
		{
			Manager.Batch.Begin();

			foreach (Box box in boxes)
			{
				box.Draw(Manager.Batch);
			}

			foreach (Label label in labels)
			{
				label.Draw(Manager.Batch);
			}

			labelMain.Draw(Manager.Batch);

			Manager.Batch.End();
		}

		public void CheckLevel(Player player, Dictionary<byte, byte> weapons)
		{
			// Players whose level equals the score limit add nothing to the tally.
			if (player.level == screenDefault.network.scoreLimit)
			{
				return;
			}

			byte weaponId = player.weaponPrimaryO;

			if (!weapons.ContainsKey(weaponId))
			{
				weapons.Add(weaponId, 0);
			}

			weapons[weaponId]++;
		}
	}
}
