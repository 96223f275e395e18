/*
 * Shows a menu for choosing the weapon or grenade for one loadout slot, plus a stats panel.
 * UiWeaponIndicator lays out a weapon's name with damage, accuracy and rate-of-fire bars, and can
 * draw a second set of white bars for another weapon to compare against. The spawn-weapon screen
 * lists the enabled weapons of its slot, grouped under type headers. Picking an entry sends a full
 * equipment request in which only that slot changes. Update counts how many players use each
 * weapon, rebuilds the panel when the equipped weapon changes, and compares against the
 * highlighted entry. Grenades get only a description, with no stats panel.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Krypton;
using ProjectMercury;
using Telrerex.Engine;
using Telrerex.Engine.Interface;

namespace Telrerex.Game.Screens
{
    /// <summary>
    /// The parameterless constructor makes an empty placeholder: draw is false, the labels are null
    /// and current is 255. Draw returns before touching the labels.
    /// </summary>
    class UiWeaponIndicator
    {
        public bool draw;

        private Weapon weapon;

        /// <summary>
        /// 255 marks that nothing is shown or compared. UpdateComparison() resets currentCompare to
        /// it, and a placeholder's current of 255 forces the screen to build a real indicator.
        /// </summary>
        public Byte current = 255, currentCompare = 255;

        private Int32 width;

        Label labelName, labelDamage, labelAccuracy, labelRateOfFire;
        Box[] weaponBases = new Box[3];
        Box[] weaponGraphs = new Box[3];
        Box[] weaponGraphsCompare = new Box[3];

        public UiWeaponIndicator() { }

        /// <summary>
        /// Stacks the three stat labels under the name. The bars start 28 pixels right of the "Rate
        /// of Fire" label so all three bars share one column. Each track is 200 by 10, and the
        /// weapon's graph values are used directly as bar widths in pixels.
        /// </summary>
        public UiWeaponIndicator(Texture2D texture, Weapon weapon, Byte id, Int32 x, Int32 y, Int32 width)
        {
            labelName = new Label(Program.fontSubtitle, weapon.name, width)
            {
                Position = new Vector2(x, y),
            };

            labelDamage = new Label(Program.fontConsolas, "Damage")
            {
                Position = new Vector2(labelName.Left, labelName.Bottom + 10),
            };

            labelAccuracy = new Label(Program.fontConsolas, "Accuracy")
            {
                Position = new Vector2(labelName.Left, labelDamage.Bottom + 5),
            };

            labelRateOfFire = new Label(Program.fontConsolas, "Rate of Fire")
            {
                Position = new Vector2(labelName.Left, labelAccuracy.Bottom + 5),
            };

            weaponBases[0] = new Box(texture, labelRateOfFire.Right + 28, labelDamage.Top, 200, 10, Color.White * 0.1f);
            weaponBases[1] = new Box(texture, weaponBases[0].Left, labelAccuracy.Top, 200, 10, Color.White * 0.1f);
            weaponBases[2] = new Box(texture, weaponBases[0].Left, labelRateOfFire.Top, 200, 10, Color.White * 0.1f);

            weaponGraphs[0] = new Box(texture, weaponBases[0].Left, weaponBases[0].Top, weapon.graphDamage, 10, weapon.lightColor * 0.5f);
            weaponGraphs[1] = new Box(texture, weaponBases[1].Left, weaponBases[1].Top, weapon.graphAccuracy, 10, weapon.lightColor * 0.5f);
            weaponGraphs[2] = new Box(texture, weaponBases[2].Left, weaponBases[2].Top, weapon.graphRateOfFire, 10, weapon.lightColor * 0.5f);

            // Comparison bars start with zero width, so they draw nothing until UpdateComparison
            // sets them.
            weaponGraphsCompare[0] = new Box(texture, weaponBases[0].Left, weaponBases[0].Top, 0, 10, Color.White * 0.5f);
            weaponGraphsCompare[1] = new Box(texture, weaponBases[1].Left, weaponBases[1].Top, 0, 10, Color.White * 0.5f);
            weaponGraphsCompare[2] = new Box(texture, weaponBases[2].Left, weaponBases[2].Top, 0, 10, Color.White * 0.5f);

            this.weapon = weapon;
            this.current = id;
            this.width = width;

            this.draw = true;
        }

        public void UpdateComparison()
        {
            this.currentCompare = 255;
            weaponGraphsCompare[0].Width = 0;
            weaponGraphsCompare[1].Width = 0;
            weaponGraphsCompare[2].Width = 0;
        }

        public void UpdateComparison(Weapon weapon, Byte id)
        {
            // Comparing against the weapon already shown clears the comparison instead of drawing
            // matching bars on top of each other.
            if (id == this.current) { UpdateComparison(); return; }

            this.currentCompare = id;
            weaponGraphsCompare[0].Width = weapon.graphDamage;
            weaponGraphsCompare[1].Width = weapon.graphAccuracy;
            weaponGraphsCompare[2].Width = weapon.graphRateOfFire;
        }

        public void Draw(SpriteBatch batch, Texture2D texture)
        {
            if (!draw) return;

            labelName.Draw(batch);
            labelDamage.Draw(batch);
            labelAccuracy.Draw(batch);
            labelRateOfFire.Draw(batch);

            // Draws the track, then the weapon's own bar, then the half-white comparison bar on
            // top, so the overlap between the two shows.
            for (Int32 i = 0; i < 3; i++)
            {
                weaponBases[i].Draw(batch, texture);
                weaponGraphs[i].Draw(batch, texture);
                weaponGraphsCompare[i].Draw(batch, texture);
            }
        }

        public Int32 Top
        {
            get { return (Int32)labelName.Top; }
        }

        public Int32 Left
        {
            get { return (Int32)labelName.Left; }
        }

        /// <summary>
        /// The right edge comes from the first track, because the bars reach farther right than the
        /// labels.
        /// </summary>
        public Int32 Right
        {
            get { return (Int32)weaponBases[0].Right; }
        }

        public Int32 Bottom
        {
            get { return (Int32)labelRateOfFire.Bottom; }
        }

        /// <summary>
        /// Returns the width passed to the constructor rather than a measured extent; the screen
        /// wraps the description to it.
        /// </summary>
        public Int32 Width
        {
            get { return this.width; }
        }
    }

    /// <summary>
    /// The slot given at construction fixes which weapons are listed and which loadout field is
    /// read and changed.
    /// </summary>
    class ScreenMultiplayerUiSpawnWeapon : ScreenMultiplayerUiBase
    {
        Box boxMain;
        Menu menuMain;
        List<MenuItem> itemWeapons;

        UiWeaponIndicator indicator;

        Label description, ammunition;

        /// <summary>
        /// iconSprite is the source rectangle on textureIcons, drawn beside the ammunition text.
        /// </summary>
        Rectangle iconPosition = Rectangle.Empty, iconSprite = Rectangle.Empty;

        WeaponSlot currentSlot;

        public ScreenMultiplayerUiSpawnWeapon(ScreenMultiplayer screenDefault, WeaponSlot currentSlot)
        {
            this.screenDefault = screenDefault;
            this.currentSlot = currentSlot;
        }

        public override void LoadContent()
        {
            CanFocus = true;

            boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

            // For example, the Primary slot gives "Change Primary Weapon" and the Grenade slot
            // gives "Change Grenade".
            menuMain = new Menu(Manager, "Change " + currentSlot.ToString() + (currentSlot == WeaponSlot.Grenade ? "" : " Weapon"), false) { styleWidth = 300 };
            menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
            menuMain.cancelItem = new MenuStandardItem("Back", () =>
            {
                Group.CloseLast(true);
            })
            {
                paddingVertical = 20,
                tip = "Goes back to the previous screen.",
            };

            ReloadInterface();

            base.LoadContent();
        }

        public override void ReloadInterface()
        {
            boxMain.Height = Manager.Configuration.screenHeight;

            // Resetting to a placeholder makes the next Update rebuild the panel for the equipped
            // weapon.
            indicator = new UiWeaponIndicator();
            description = new Label(Program.fontSubtitle, " ") { Color = Color.White * 0.3f };
            ammunition = new Label(Program.fontSubtitle, " ") { Color = Color.White * 0.6f };
            iconPosition = new Rectangle(0, 0, 16, 16);
            iconSprite = new Rectangle(240, 240, 16, 16);

            Vector2 weaponIconSize = new Vector2(32);

            WeaponType lastType = WeaponType.None;

            if (menuMain.items.Count > 0)
                menuMain.RemoveItems(itemWeapons);

            itemWeapons = new List<MenuItem>();

            foreach (Weapon weapon in screenDefault.weapons)
            {
                if (weapon.slot == currentSlot && weapon.enabled)
                {
                    // Copies all four loadout values from the player, replaces only the one for
                    // the current slot with the chosen gID, and sends them together, so the other
                    // slots and the skill stay unchanged. The entry is disabled until the next
                    // Update recomputes it.
                    var item = new MenuInfoItem(weapon.name, " ", new Action<MenuItem>(obj =>
                    {
                        MenuInfoItem iitem = (MenuInfoItem)obj;
                        Weapon chosenWeapon = (Weapon)iitem.tag;

                        iitem.enabled = false;

                        byte weaponPrimary = screenDefault.player.weaponPrimary, weaponSecondary = screenDefault.player.weaponSecondary, grenade = screenDefault.player.grenade, skill = screenDefault.player.skill;

                        if (currentSlot == WeaponSlot.Secondary)
                            weaponSecondary = chosenWeapon.gID;
                        else if (currentSlot == WeaponSlot.Primary)
                            weaponPrimary = chosenWeapon.gID;
                        else if (currentSlot == WeaponSlot.Grenade)
                            grenade = chosenWeapon.gID;

                        screenDefault.network.SendEquipmentRequest(weaponPrimary, weaponSecondary, grenade, skill);
                    }))
                    {
                        tag = weapon,
                        tip = "Choose this weapon.",
                        IconTexture = screenDefault.textureIcons,
                        IconSpritePosition = weapon.iconSprite,
                        IconSpriteSize = weaponIconSize,
                        IconSize = weaponIconSize,
                    };

                    // A type header is added whenever a weapon's type differs from the previous
                    // listed one. Weapons of one type that are not next to each other in
                    // screenDefault.weapons therefore get a repeated header.
                    if (lastType != weapon.type)
                    {
                        itemWeapons.Add(new MenuLabelItem(weapon.type.ToString()));
                        lastType = weapon.type;
                    }

                    itemWeapons.Add(item);
                }
            }

            // Back goes last so the next reload removes it together with the weapon entries.
            itemWeapons.Add(menuMain.cancelItem);
            menuMain.AddItems(itemWeapons);
            menuMain.Refresh();
            menuMain.Update();
            menuMain.Scroll(true, false);

            // Fills in counts, enabled states and the stats panel before the first draw.
            Update(new GameTime());
        }

        public override void Update(GameTime gameTime)
        {
            menuMain.Update();

            // Counters are indexed by gID, the same value used below as an index into
            // screenDefault.weapons.
            Int32[] playerCount = new Int32[screenDefault.weapons.Count];
            Int32[] playerCountTeam = new Int32[screenDefault.weapons.Count];

            switch (currentSlot)
            {
                case WeaponSlot.Primary:
                    foreach (var kvp in screenDefault.network.players)
                    {
                        playerCount[kvp.Value.weaponPrimary]++;
                        if (kvp.Value.team == screenDefault.player.team)
                            playerCountTeam[kvp.Value.weaponPrimary]++;
                    }
                    // The local player is counted on top of network.players, in the team count as
                    // well, since it always matches its own team.
                    playerCount[screenDefault.player.weaponPrimary]++;
                    playerCountTeam[screenDefault.player.weaponPrimary]++;
                    break;
                case WeaponSlot.Secondary:
                    foreach (var kvp in screenDefault.network.players)
                    {
                        playerCount[kvp.Value.weaponSecondary]++;
                        if (kvp.Value.team == screenDefault.player.team)
                            playerCountTeam[kvp.Value.weaponSecondary]++;
                    }
                    playerCount[screenDefault.player.weaponSecondary]++;
                    playerCountTeam[screenDefault.player.weaponSecondary]++;
                    break;
                case WeaponSlot.Grenade:
                    foreach (var kvp in screenDefault.network.players)
                    {
                        playerCount[kvp.Value.grenade]++;
                        if (kvp.Value.team == screenDefault.player.team)
                            playerCountTeam[kvp.Value.grenade]++;
                    }
                    playerCount[screenDefault.player.grenade]++;
                    playerCountTeam[screenDefault.player.grenade]++;
                    break;
            }

            foreach (var item in itemWeapons)
            {
                if (item is MenuInfoItem)
                {
                    MenuInfoItem iitem = (MenuInfoItem)item;

                    if (iitem.tag != null && iitem.tag is Weapon)
                    {
                        Weapon weapon = (Weapon)iitem.tag;

                        // An entry is current when the player's loadout field for this slot holds
                        // the entry's gID.
                        Boolean isCurrent = ((currentSlot == WeaponSlot.Primary && screenDefault.player.weaponPrimary == weapon.gID) || (currentSlot == WeaponSlot.Secondary && screenDefault.player.weaponSecondary == weapon.gID) || (currentSlot == WeaponSlot.Grenade && screenDefault.player.grenade == weapon.gID));

                        // The panel is rebuilt only when the equipped weapon differs from the one
                        // shown. That happens on the first Update after a reload, when current is
                        // 255, and after an equipment change. The secondary panel sits 185 pixels
                        // below the title instead of 40. Its width is 660 minus the menu's right
                        // edge; for example, a right edge of 400 gives 260.
                        if (isCurrent && weapon.gID != indicator.current && currentSlot != WeaponSlot.Grenade)
                        {
                            indicator = new UiWeaponIndicator(Globals.TextureBlank, screenDefault.weapons[weapon.gID], weapon.gID, menuMain.Right + menuMain.scrollBarOffset + 30, menuMain.TitleBottom + (currentSlot == WeaponSlot.Primary ? 40 : 185), 660 - menuMain.Right);

                            // Shows rounds per clip over total rounds; for example, 30 rounds and
                            // 4 clips give "30/120".
                            ammunition.Text = String.Format("{0}/{1}", weapon.bulletRounds, weapon.bulletRounds * weapon.bulletClips);
                            ammunition.Left = indicator.Left + 26;
                            ammunition.Top = indicator.Bottom + 10;

                            iconPosition.X = indicator.Left;
                            iconPosition.Y = (Int32)ammunition.Top + 5;

                            description.Text = Label.Wrap(description.Font, weapon.description, indicator.Width);
                            description.Left = indicator.Left;
                            description.Top = ammunition.Bottom + 10;
                        }
                        else if (isCurrent && weapon.gID != indicator.current && currentSlot == WeaponSlot.Grenade)
                        {
                            // The grenade branch never builds an indicator, so current stays 255
                            // and the description is re-wrapped on every Update while a grenade is
                            // equipped. It sits beside the menu at title height.
                            description.Text = Label.Wrap(description.Font, weapon.description, 660 - menuMain.Right);
                            description.Left = menuMain.Right + menuMain.scrollBarOffset + 30;
                            description.Top = menuMain.TitleBottom;
                        }

                        // For example, "3 players using (on team: 2)". In Deathmatch the team part
                        // is left empty.
                        iitem.Info = String.Format("{0} player{1} using {2}", playerCount[weapon.gID], (playerCount[weapon.gID] == 1 ? "" : "s"), (screenDefault.world.mode != GameMode.Deathmatch ? String.Format("(on team: {0})", playerCountTeam[weapon.gID]) : ""));

                        iitem.enabled = !isCurrent && weapon.enabled;
                    }
                }
            }

            // The comparison is cleared and then reapplied on every Update from the highlighted
            // entry. If the highlighted entry is the equipped weapon, the second call clears it
            // again.
            if (currentSlot != WeaponSlot.Grenade && indicator.draw)
            {
                indicator.UpdateComparison();
                if (menuMain.priorityItem is MenuInfoItem && menuMain.priorityItem.tag is Weapon)
                {
                    Weapon weapon = (Weapon)((MenuInfoItem)menuMain.priorityItem).tag;

                    indicator.UpdateComparison(weapon, weapon.gID);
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

            description.Draw(Manager.Batch);
            // The grenade screen draws only the description; the stats panel, ammunition text and
            // icon are skipped.
            if (currentSlot != WeaponSlot.Grenade)
            {
                indicator.Draw(Manager.Batch, Globals.TextureBlank);
                ammunition.Draw(Manager.Batch);
                // The icon takes the ammunition label's 60% white tint so the two match.
                Manager.Batch.Draw(screenDefault.textureIcons, iconPosition, iconSprite, ammunition.Color);
            }

            Manager.Batch.End();
        }
    }
}
