/*
 * Shows a key binding menu with one entry per action, grouped under Movement, Actions, Chat,
 * Interface and Options labels. ReloadContent fills each entry with the name of the key currently
 * stored in Manager.Configuration. When the player binds a key, KeyChanged looks for other entries
 * holding the same key and offers to clear them. Bindings live only in the menu items until Apply
 * turns each name back into a key, stores it in the configuration, refreshes the key binds, saves
 * and reloads the entries. The Back item offers to apply pending edits and then closes the screen.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;

using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
    /// <summary>
    /// Options for the game.
    /// </summary>
    class ScreenOptionsKeyboard : Screen
    {
        /// <summary>
        /// Semi-transparent box that will always cover the screen.
        /// </summary>
        private Box boxMain;

        /// <summary>
        /// Menu for options.
        /// </summary>
        private Menu menuMain;

        /// <summary>
        /// Movement // Upwards movement key item
        /// </summary>
        private MenuKeyInputItem itemKeyWalkUp;

        /// <summary>
        /// Movement // Downwards movement key item
        /// </summary>
        private MenuKeyInputItem itemKeyWalkDown;

        /// <summary>
        /// Movement // Left movement key item
        /// </summary>
        private MenuKeyInputItem itemKeyWalkLeft;

        /// <summary>
        /// Movement // Right movement key item
        /// </summary>
        private MenuKeyInputItem itemKeyWalkRight;

        /// <summary>
        /// Movement // Sprinting key item
        /// </summary>
        private MenuKeyInputItem itemKeySprint;

        /// <summary>
        /// Actions // Class skill key item
        /// </summary>
        private MenuKeyInputItem itemKeySkill;

        /// <summary>
        /// Actions // Melee attack key item
        /// </summary>
        private MenuKeyInputItem itemKeyMelee;

        /// <summary>
        /// Actions // Grenade throws key item
        /// </summary>
        private MenuKeyInputItem itemKeyGrenade;

        /// <summary>
        /// Actions // Flashlight toggle key item
        /// </summary>
        private MenuKeyInputItem itemKeyFlashlight;

        /// <summary>
        /// Actions // Weapon reload key item
        /// </summary>
        private MenuKeyInputItem itemKeyWeaponReload;

        /// <summary>
        /// Actions // Weapon switching key item
        /// </summary>
        private MenuKeyInputItem itemKeyWeaponSwitch;

        /// <summary>
        /// Chat // Chatbox toggle key item
        /// </summary>
        private MenuKeyInputItem itemKeyChatToggle;

        /// <summary>
        /// Chat // Send to everyone key item
        /// </summary>
        private MenuKeyInputItem itemKeyChatToAll;

        /// <summary>
        /// Chat // Send to team key item
        /// </summary>
        private MenuKeyInputItem itemKeyChatToTeam;

        /// <summary>
        /// Interface // Show player scoreboard key item
        /// </summary>
        private MenuKeyInputItem itemKeyScoreboard;

        /// <summary>
        /// Interface // Show player overlay key item
        /// </summary>
        private MenuKeyInputItem itemKeyOverlay;

        /// <summary>
        /// Interface // Show map minimap key item
        /// </summary>
        private MenuKeyInputItem itemKeyMinimap;

        /// <summary>
        /// Interface // Console key item
        /// </summary>
        private MenuKeyInputItem itemKeyConsole;

        /// <summary>
        /// Interface // Specator zoom-in key item
        /// </summary>
        private MenuKeyInputItem itemKeySpectatorZoomIn;

        /// <summary>
        /// Interface // Specator zoom-out key item
        /// </summary>
        private MenuKeyInputItem itemKeySpectatorZoomOut;

        /// <summary>
        /// Interface // Specator normal zoom key item
        /// </summary>
        private MenuKeyInputItem itemKeySpectatorZoomNormal;

        /// <summary>
        /// Interface // Specator hide HUD key item
        /// </summary>
        private MenuKeyInputItem itemKeySpectatorHide;

        /// <summary>
        /// Interface // Fast-spawn key item
        /// </summary>
        private MenuKeyInputItem itemKeySpawn;

        /// <summary>
        /// Options // Options control up key item
        /// </summary>
        private MenuKeyInputItem itemKeyOptionUp;

        /// <summary>
        /// Options // Options control down key item
        /// </summary>
        private MenuKeyInputItem itemKeyOptionDown;

        /// <summary>
        /// Options // Options control left key item
        /// </summary>
        private MenuKeyInputItem itemKeyOptionLeft;

        /// <summary>
        /// Options // Options control right key item
        /// </summary>
        private MenuKeyInputItem itemKeyOptionRight;

        /// <summary>
        /// Options // Options confirm key item
        /// </summary>
        private MenuKeyInputItem itemKeyOptionConfirm;

        /// <summary>
        /// Type of input change events.
        /// </summary>
        public Action<MenuKeyInputItem> KeyChanged;

        /// <summary>
        /// Flag to determine if a change has been made.
        /// </summary>
        private bool changesMade = false;

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void LoadContent()
        {
            CanFocus = true;

            // Setup UI.
            boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);
            menuMain = new Menu(Manager, "Keyboard", false);
            // The cancel key comes from KEY_OPTION_CANCEL, which has no entry in this menu. It
            // cannot be rebound here and is never part of the duplicate check below.
            menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
            // Same flow as the other option screens: with pending edits a confirm dialog offers to
            // apply them, and either answer ends in Back.
            menuMain.cancelItem = new MenuStandardItem("Back", delegate
            {
                // Changed is set by KeyChanged and cleared by ReloadContent, so this asks only
                // after a binding was edited since the last load or apply.
                if (Changed)
                {
                    Manager.ShowConfirm("Save changes", "You changed some settings. Do you want to apply them?", delegate
                    {
                        // Apply runs before Back so the new bindings are stored and saved before
                        // the screen closes.
                        Apply();
                        Back();
                    }, delegate
                    {
                        Back();
                    });
                }
                else
                {
                    // With no edits the screen closes at once, and no dialog is shown.
                    Back();
                }
            }) { paddingVertical = 20, tip = "Goes back to the previous screen." };
            // Runs after an entry has received a new key; obj is that entry. Entry values are key
            // names held as text, so both sides are parsed with GetKeyFromString before they are
            // compared.
            KeyChanged = delegate(MenuKeyInputItem obj)
            {
                // The entry's text is parsed once here and compared against every other entry in
                // the loop below.
                Keys selectedKey = Manager.Configuration.GetKeyFromString(obj.Value);
                // The list is captured by the confirm callback below, so the entries cleared are
                // the ones found now, not at the moment the player answers.
                List<MenuKeyInputItem> duplicateKeys = new List<MenuKeyInputItem>();
                // Each duplicate label is added after a newline. Binding W to Sprint while Walk Up
                // and Option Up already use W gives "\nWalk Up\nOption Up".
                string duplicateKeysString = "";

                // Get all duplicates.
                foreach (MenuItem item in menuMain.items)
                {
                    // Labels and the Back item are skipped, so only key entries take part.
                    if (item is MenuKeyInputItem)
                    {
                        MenuKeyInputItem keyItem = (MenuKeyInputItem)item;
                        // Every key entry is parsed again on each change, so the check always
                        // reflects the menu's current values rather than the saved configuration.
                        Keys itemKey = Manager.Configuration.GetKeyFromString(keyItem.Value);

                        // An entry counts as a duplicate only if it is not the one just changed,
                        // has the same key, and that key is not Keys.None; unbound entries
                        // therefore never match each other.
                        if (keyItem != obj && itemKey == selectedKey && itemKey != Keys.None)
                        {
                            duplicateKeys.Add(keyItem);
                            duplicateKeysString += "\n" + keyItem.Label;
                        }
                    }
                }

                // Confirm if they wish to clear  duplicates.
                if (duplicateKeys.Count > 0)
                {
                    // The message ends with the list of clashing labels, one per line. Confirming
                    // clears every listed entry; null is passed as the decline handler, and
                    // nothing here clears the duplicates in that case.
                    Manager.ShowConfirm("Duplicate entries", "The key you chose is already assigned to other actions.\nDo you wish to clear those actions?\n" + duplicateKeysString, delegate
                    {
                        // Each duplicate entry is set to an empty value, which leaves the new
                        // binding as the only holder of that key.
                        foreach (MenuKeyInputItem duplicate in duplicateKeys)
                            duplicate.Value = "";
                        // Clearing entries is itself an edit, so the flag is set here as well as
                        // below.
                        Changed = true;
                    }, null);
                }
                // The flag is set straight away, whether or not a duplicate dialog appears or is
                // answered, because the chosen entry itself has changed.
                Changed = true;
            };
            // Every key entry gets KeyChanged, and the duplicate scan walks menuMain.items, so any
            // entry added here joins the duplicate check automatically. It still needs matching
            // lines in ReloadContent and Apply.
            menuMain.AddItems(new MenuItem[]
            {
                // Movement
                new MenuLabelItem("Movement")
                {
                    tip = "Press any key to bind it. ESCAPE will unbind the action.",
                },
                itemKeyWalkUp = new MenuKeyInputItem("Walk Up", KeyChanged),
                itemKeyWalkDown = new MenuKeyInputItem("Walk Down", KeyChanged),
                itemKeyWalkLeft = new MenuKeyInputItem("Walk Left", KeyChanged),
                itemKeyWalkRight = new MenuKeyInputItem("Walk Right", KeyChanged),
                itemKeySprint = new MenuKeyInputItem("Sprint", KeyChanged),

                // Actions
                new MenuLabelItem("Actions")
                {
                    tip = "Press any key to bind it. ESCAPE will unbind the action.",
                    paddingTop = 20
                },
                itemKeySkill = new MenuKeyInputItem("Skill", KeyChanged),
                itemKeyMelee = new MenuKeyInputItem("Melee", KeyChanged),
                itemKeyGrenade = new MenuKeyInputItem("Throw grenade", KeyChanged),
                itemKeyFlashlight = new MenuKeyInputItem("Flashlight", KeyChanged),
                itemKeyWeaponReload = new MenuKeyInputItem("Reload Weapon", KeyChanged),
                itemKeyWeaponSwitch = new MenuKeyInputItem("Switch Weapons", KeyChanged),

                // Chat
                new MenuLabelItem("Chat")
                {
                    tip = "Press any key to bind it. ESCAPE will unbind the action.",
                    paddingTop = 20
                },
                itemKeyChatToggle = new MenuKeyInputItem("Toggle Chat Window", KeyChanged),
                itemKeyChatToAll = new MenuKeyInputItem("Send Chat to All", KeyChanged),
                itemKeyChatToTeam = new MenuKeyInputItem("Send Chat to Team", KeyChanged),

                // Interface
                new MenuLabelItem("Interface")
                {
                    tip = "Press any key to bind it. ESCAPE will unbind the action.",
                    paddingTop = 20
                },
                itemKeyScoreboard = new MenuKeyInputItem("Show Scoreboard", KeyChanged),
                itemKeyOverlay = new MenuKeyInputItem("Trigger Overlay", KeyChanged),
                itemKeyMinimap = new MenuKeyInputItem("Trigger Minimap", KeyChanged),
                itemKeyConsole = new MenuKeyInputItem("Console", KeyChanged),
                itemKeySpectatorZoomIn = new MenuKeyInputItem("Spectator: Zoom In", KeyChanged),
                itemKeySpectatorZoomOut = new MenuKeyInputItem("Spectator: Zoom Out", KeyChanged),
                itemKeySpectatorZoomNormal = new MenuKeyInputItem("Spectator: Normalize Zoom", KeyChanged),
                itemKeySpectatorHide = new MenuKeyInputItem("Spectator: Toggle Show", KeyChanged),
                itemKeySpawn = new MenuKeyInputItem("Quick Spawn", KeyChanged),

                // Options Area
                new MenuLabelItem("Options")
                {
                    tip = "Press any key to bind it. ESCAPE will unbind the action.",
                    paddingTop = 20
                },
                itemKeyOptionUp = new MenuKeyInputItem("Option Up", KeyChanged),
                itemKeyOptionDown = new MenuKeyInputItem("Option Down", KeyChanged),
                itemKeyOptionLeft = new MenuKeyInputItem("Option Left", KeyChanged),
                itemKeyOptionRight = new MenuKeyInputItem("Option Right", KeyChanged),
                itemKeyOptionConfirm = new MenuKeyInputItem("Option Confirm", KeyChanged),

                // Back
                menuMain.cancelItem,
            });
            // base.LoadContent runs after the menu is built and before ReloadContent fills the
            // entries.
            base.LoadContent();

            // Reload content.
            ReloadContent();
        }

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void ReloadContent()
        {
            // Resize background.
            boxMain.Height = Manager.Configuration.screenHeight;

            // Refresh the menu.
            menuMain.Refresh();

            // Key binds.
            itemKeyWalkUp.Value = Manager.Configuration.KEY_WALK_UP.ToString();
            // Values are Keys names from ToString, the same text Apply passes to GetKeyFromString.
            // Each entry must be paired with the same KEY_ field here and in Apply.
            itemKeyWalkDown.Value = Manager.Configuration.KEY_WALK_DOWN.ToString();
            itemKeyWalkLeft.Value = Manager.Configuration.KEY_WALK_LEFT.ToString();
            itemKeyWalkRight.Value = Manager.Configuration.KEY_WALK_RIGHT.ToString();
            itemKeySprint.Value = Manager.Configuration.KEY_SPRINT.ToString();
            itemKeySkill.Value = Manager.Configuration.KEY_SKILL.ToString();
            itemKeyMelee.Value = Manager.Configuration.KEY_MELEE.ToString();
            itemKeyGrenade.Value = Manager.Configuration.KEY_GRENADE.ToString();
            itemKeyFlashlight.Value = Manager.Configuration.KEY_FLASHLIGHT.ToString();
            itemKeyWeaponReload.Value = Manager.Configuration.KEY_WEAPON_RELOAD.ToString();
            itemKeyWeaponSwitch.Value = Manager.Configuration.KEY_WEAPON_SWITCH.ToString();
            itemKeyChatToggle.Value = Manager.Configuration.KEY_CHAT_TOGGLE.ToString();
            itemKeyChatToAll.Value = Manager.Configuration.KEY_CHAT_TO_ALL.ToString();
            itemKeyChatToTeam.Value = Manager.Configuration.KEY_CHAT_TO_TEAM.ToString();
            itemKeyScoreboard.Value = Manager.Configuration.KEY_SCOREBOARD.ToString();
            itemKeyOverlay.Value = Manager.Configuration.KEY_OVERLAY.ToString();
            itemKeyMinimap.Value = Manager.Configuration.KEY_MINIMAP.ToString();
            itemKeyConsole.Value = Manager.Configuration.KEY_CONSOLE.ToString();
            itemKeySpectatorZoomIn.Value = Manager.Configuration.KEY_SPECTATOR_ZOOM_IN.ToString();
            itemKeySpectatorZoomOut.Value = Manager.Configuration.KEY_SPECTATOR_ZOOM_OUT.ToString();
            itemKeySpectatorZoomNormal.Value = Manager.Configuration.KEY_SPECTATOR_ZOOM_NORMAL.ToString();
            itemKeySpectatorHide.Value = Manager.Configuration.KEY_SPECTATOR_HIDE.ToString();
            itemKeySpawn.Value = Manager.Configuration.KEY_SPAWN.ToString();
            itemKeyOptionUp.Value = Manager.Configuration.KEY_OPTION_UP.ToString();
            itemKeyOptionDown.Value = Manager.Configuration.KEY_OPTION_DOWN.ToString();
            itemKeyOptionLeft.Value = Manager.Configuration.KEY_OPTION_LEFT.ToString();
            itemKeyOptionRight.Value = Manager.Configuration.KEY_OPTION_RIGHT.ToString();
            itemKeyOptionConfirm.Value = Manager.Configuration.KEY_OPTION_CONFIRM.ToString();

            // Changed now resets.
            Changed = false;
        }

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void UnloadContent()
        {
            // Resets the manager's CancelConsole flag when this screen unloads, so the flag is not
            // left set after leaving the key menu.
            Manager.CancelConsole = false;
            base.UnloadContent();
        }

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Update menu.
            menuMain.Update();
        }

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void UpdateInput(GameTime gameTime)
        {
            // Update menu input.
            menuMain.UpdateInput();
        }

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Begin drawing process.
            Manager.Batch.Begin();

            // Draw box.
            boxMain.Draw(Manager.Batch);

            // Draw menu.
            menuMain.Draw(Manager.Batch);

            // End draw process.
            Manager.Batch.End();
        }

        /// <summary>
        /// Save all changes.
        /// </summary>
        private void Apply()
        {
            // With no edits, nothing is converted, stored or saved.
            if (!Changed)
                return;

            // Keys
            Manager.Configuration.KEY_WALK_UP = Manager.Configuration.GetKeyFromString(itemKeyWalkUp.Value);
            // Each entry's key name is turned back into a Keys value. If an entry were paired with
            // a different KEY_ field than in ReloadContent, a binding would be saved under the
            // wrong action.
            Manager.Configuration.KEY_WALK_DOWN = Manager.Configuration.GetKeyFromString(itemKeyWalkDown.Value);
            Manager.Configuration.KEY_WALK_LEFT = Manager.Configuration.GetKeyFromString(itemKeyWalkLeft.Value);
            Manager.Configuration.KEY_WALK_RIGHT = Manager.Configuration.GetKeyFromString(itemKeyWalkRight.Value);
            Manager.Configuration.KEY_SPRINT = Manager.Configuration.GetKeyFromString(itemKeySprint.Value);
            Manager.Configuration.KEY_SKILL = Manager.Configuration.GetKeyFromString(itemKeySkill.Value);
            Manager.Configuration.KEY_MELEE = Manager.Configuration.GetKeyFromString(itemKeyMelee.Value);
            Manager.Configuration.KEY_GRENADE = Manager.Configuration.GetKeyFromString(itemKeyGrenade.Value);
            Manager.Configuration.KEY_FLASHLIGHT = Manager.Configuration.GetKeyFromString(itemKeyFlashlight.Value);
            Manager.Configuration.KEY_WEAPON_RELOAD = Manager.Configuration.GetKeyFromString(itemKeyWeaponReload.Value);
            Manager.Configuration.KEY_WEAPON_SWITCH = Manager.Configuration.GetKeyFromString(itemKeyWeaponSwitch.Value);
            Manager.Configuration.KEY_CHAT_TOGGLE = Manager.Configuration.GetKeyFromString(itemKeyChatToggle.Value);
            Manager.Configuration.KEY_CHAT_TO_ALL = Manager.Configuration.GetKeyFromString(itemKeyChatToAll.Value);
            Manager.Configuration.KEY_CHAT_TO_TEAM = Manager.Configuration.GetKeyFromString(itemKeyChatToTeam.Value);
            Manager.Configuration.KEY_SCOREBOARD = Manager.Configuration.GetKeyFromString(itemKeyScoreboard.Value);
            Manager.Configuration.KEY_OVERLAY = Manager.Configuration.GetKeyFromString(itemKeyOverlay.Value);
            Manager.Configuration.KEY_MINIMAP = Manager.Configuration.GetKeyFromString(itemKeyMinimap.Value);
            Manager.Configuration.KEY_CONSOLE = Manager.Configuration.GetKeyFromString(itemKeyConsole.Value);
            Manager.Configuration.KEY_SPECTATOR_ZOOM_IN = Manager.Configuration.GetKeyFromString(itemKeySpectatorZoomIn.Value);
            Manager.Configuration.KEY_SPECTATOR_ZOOM_OUT = Manager.Configuration.GetKeyFromString(itemKeySpectatorZoomOut.Value);
            Manager.Configuration.KEY_SPECTATOR_ZOOM_NORMAL = Manager.Configuration.GetKeyFromString(itemKeySpectatorZoomNormal.Value);
            Manager.Configuration.KEY_SPECTATOR_HIDE = Manager.Configuration.GetKeyFromString(itemKeySpectatorHide.Value);
            Manager.Configuration.KEY_SPAWN = Manager.Configuration.GetKeyFromString(itemKeySpawn.Value);
            Manager.Configuration.KEY_OPTION_UP = Manager.Configuration.GetKeyFromString(itemKeyOptionUp.Value);
            Manager.Configuration.KEY_OPTION_DOWN = Manager.Configuration.GetKeyFromString(itemKeyOptionDown.Value);
            Manager.Configuration.KEY_OPTION_LEFT = Manager.Configuration.GetKeyFromString(itemKeyOptionLeft.Value);
            Manager.Configuration.KEY_OPTION_RIGHT = Manager.Configuration.GetKeyFromString(itemKeyOptionRight.Value);
            Manager.Configuration.KEY_OPTION_CONFIRM = Manager.Configuration.GetKeyFromString(itemKeyOptionConfirm.Value);
            // SetKeyBinds is called only after every KEY_ field holds its new value, and before
            // Save writes the configuration.
            Manager.Configuration.SetKeyBinds();

            // Save!
            Manager.Configuration.Save(true);

            // Reload screen.
            ReloadContent();
            // The flag ends false, so the Back handler sees no pending edits after a successful
            // apply.
            Changed = false;
        }

        /// <summary>
        /// Triggers back action.
        /// </summary>
        private void Back()
        {
            // Used both after saving and when discarding edits; the screen's group closes it.
            Group.CloseLast(true);
        }

        /// <summary>
        /// Gets or sets whether changes have been made.
        /// </summary>
        private bool Changed
        {
            // Every read and write of changesMade in this class goes through this property.
            get { return changesMade; }
            set { changesMade = value; }
        }
    }
}
