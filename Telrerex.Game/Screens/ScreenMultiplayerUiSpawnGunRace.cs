/*
 * Shows the gun race ladder: one item per entry of screenDefault.network.gunRaceWeapons, numbered
 * from 1, with its kill requirement as the tip, followed by a Back item. Each Update groups the
 * local and remote players by weaponPrimaryO and writes their names into the item whose weapon id
 * matches.
 */
using System;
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
	class ScreenMultiplayerUiSpawnGunRace : ScreenMultiplayerUiBase
	{
		Box boxMain;
		Menu menuMain;
		List<MenuItem> itemWeapons;

		public ScreenMultiplayerUiSpawnGunRace(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		public override void LoadContent()
		{
			CanFocus = true;

			// interface
			boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

			menuMain = new Menu(Manager, "Gun Race Levels", false);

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

			Vector2 defaultIconSize = new Vector2(32, 32);

			// weapon items

			if (menuMain.items.Count > 0)
				menuMain.RemoveItems(itemWeapons);

			itemWeapons = new List<MenuItem>();

			int index = 1;
			foreach (GunRaceWeapon gunRaceWeapon in screenDefault.network.gunRaceWeapons)
			{
				Weapon weapon;
				// Ids of 255 and above get a placeholder "Melee" weapon instead of a lookup in
				// weapons.
				if (gunRaceWeapon.id >= 255)
				{
					weapon = new Weapon();
					weapon.gID = 255;
					weapon.name = "Melee";
					weapon.iconSprite = new Vector2(32, 224);
				}
				else
					weapon = screenDefault.weapons[gunRaceWeapon.id];

				MenuInfoItem item = new MenuInfoItem((index) + ": " + weapon.name, "No players", delegate(MenuItem e)
				{
				}) { tip = string.Format("This weapon requires {0} kill{1}.", gunRaceWeapon.kills, gunRaceWeapon.kills != 1 ? "s" : ""), IconTexture = screenDefault.textureIcons, IconSpritePosition = weapon.iconSprite, IconSpriteSize = defaultIconSize, IconSize = defaultIconSize };
				itemWeapons.Add(item);

				++index;
			}

			// Back is added after the ladder items, so each ladder item keeps the same index as
			// its gunRaceWeapons entry, which Update depends on.
			itemWeapons.Add(menuMain.cancelItem);
			menuMain.AddItems(itemWeapons);

			menuMain.Refresh();
			menuMain.Update();
			menuMain.Scroll(true, false);
			// Fills the player names right away instead of waiting for the next frame.
			Update(new GameTime());
			menuMain.Scroll(true, false);
		}

		public override void Update(GameTime gameTime)
		{
			Dictionary<byte, List<Player>> weapons = new Dictionary<byte, List<Player>>();

			CheckLevel(screenDefault.player, weapons);
			foreach (KeyValuePair<byte, Player> player in screenDefault.network.players)
				CheckLevel(player.Value, weapons);

			int count = 0, level = screenDefault.player.level;
			foreach (GunRaceWeapon gunRaceWeapon in screenDefault.network.gunRaceWeapons)
			{
				MenuInfoItem item = (MenuInfoItem)itemWeapons[count];

				if (weapons.ContainsKey(gunRaceWeapon.id))
				{
					string text = "";
					foreach (Player player in weapons[gunRaceWeapon.id])
						text += player.name + ", ";
					// Names are joined with ", ", so Trim drops the final space and Remove drops
					// the last comma: "A, B, " becomes "A, B".
					text = text.Trim();
					item.Info = text.Remove(text.Length - 1);

					// The item at index level - 1 is disabled when it has players; a local level
					// of 3 disables the third item.
					item.enabled = count != level - 1;
				}
				else
				{
					item.Info = "No players";
					item.enabled = true;
				}

				++count;
			}

			menuMain.Update();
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

			Manager.Batch.End();
		}

		public void CheckLevel(Player player, Dictionary<byte, List<Player>> weapons)
		{
			// Players whose level equals scoreLimit are left out of every item.
			if (player.level == screenDefault.network.scoreLimit)
				return;

			byte weapon = player.weaponPrimaryO;

			if (!weapons.ContainsKey(weapon))
				weapons.Add(weapon, new List<Player>());

			weapons[weapon].Add(player);
		}
	}
}
