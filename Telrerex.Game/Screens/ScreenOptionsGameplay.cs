/*
 * Shows a gameplay options menu over a dimmed backdrop. It covers the player name, crosshair
 * appearance and minimap and overlay modes, and shows a live preview crosshair. LoadContent builds
 * the menu items once and then calls ReloadContent, which fills each item's choices and selection
 * from Manager.Configuration and clears the changed flag. Editing any item runs ItemChanged, which
 * marks the screen as changed and copies the crosshair choices onto the preview. Update places the
 * preview beside the crosshair type row and animates its spread. The Back item closes the screen,
 * first offering to Apply when something changed; Apply writes the values to the configuration,
 * saves and reloads the items.
 */
using System;

using Microsoft.Xna.Framework;

using Telrerex.Engine;
using Telrerex.Engine.Interface;
using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
    /// <summary>
    /// Options for the game.
    /// </summary>
    class ScreenOptionsGameplay : Screen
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
        /// Network // Player name item
        /// </summary>
        private MenuTextInputItem itemName;

        /// <summary>
        /// UI // Toggle minimap mode
        /// </summary>
        private MenuOptionItem itemMinimapToggle;

        /// <summary>
        /// UI // Toggle overlay mode
        /// </summary>
        private MenuOptionItem itemOverlayToggle;

        /// <summary>
        /// UI // Toggle overlay name mode
        /// </summary>
        private MenuOptionItem itemOverlayName;

        /// <summary>
        /// UI // Crosshair type
        /// </summary>
        private MenuOptionItem itemCrosshairType;

        /// <summary>
        /// UI // Crosshair color
        /// </summary>
        private MenuOptionItem itemCrosshairColor;

        /// <summary>
        /// UI // Crosshair transparency
        /// </summary>
        private MenuOptionItem itemCrosshairTranslucent;

        /// <summary>
        /// Crosshair to showcase options. (not using player's one)
        /// </summary>
        private Crosshair crosshair;

        /// <summary>
        /// Events for menu.
        /// </summary>
        public Action ItemFinished, ItemChanged;

        /// <summary>
        /// Flag to determine if a change has been made.
        /// </summary>
        private bool changesMade = false;

        /// <summary>
        /// Simulating spread reaction in the menu.
        /// </summary>
        private float spreadSimulationAmount = 0;

        /// <summary>
        /// Direction of the simulation.
        /// </summary>
        private float spreadSimulationDir = 1;

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void LoadContent()
        {
            CanFocus = true;

            // Setup UI.
            boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);
            menuMain = new Menu(Manager, "Gameplay Options", true);
            menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
            // The same Back item is stored as the menu's cancel item and is also added as the last
            // entry of the item list, so both lead to this handler.
            menuMain.cancelItem = new MenuStandardItem("Back", delegate
            {
                // With unsaved edits the player is asked before leaving. Confirming applies and
                // saves before closing; declining only closes, leaving the configuration as it
                // was.
                if (Changed)
                {
                    Manager.ShowConfirm("Save changes", "You changed some settings. Do you want to apply them?", delegate
                    {
                        // Apply runs first so the configuration is written and saved before the
                        // screen is closed.
                        Apply();
                        Back();
                    }, delegate
                    {
                        Back();
                    });
                }
                else
                {
                    Back();
                }
            }) { paddingVertical = 20, tip = "Goes back to the previous screen." };
            // ItemFinished is an empty handler, so finishing the name input adds nothing beyond
            // the item's own behaviour; edits still reach ItemChanged.
            ItemFinished = delegate { };
            ItemChanged = delegate
            {
                // Any edit sets the flag, even one that returns an item to its saved value, so
                // Back will still ask about saving.
                Changed = true;

                // Changing crosshair things.
                crosshair.type = (CrosshairType)itemCrosshairType.optionCurrent;
                // The casts read option indices as enum values, so each crosshair list must hold
                // the enum's values in Enum.GetValues order starting at index zero, as
                // ReloadContent builds it; option index 2 becomes the enum value numbered 2.
                crosshair.color = (CrosshairColor)itemCrosshairColor.optionCurrent;
                // Index 1 is "Yes" in the list ReloadContent builds, so only that choice makes the
                // preview translucent.
                crosshair.translucent = (itemCrosshairTranslucent.optionCurrent == 1);
            };
            // Order matters here: Update checks menu index 3 for preview visibility, and counting
            // label, name, label, type puts the crosshair type item at that index.
            menuMain.AddItems(new MenuItem[]
            {
                // Multiplayer.
                new MenuLabelItem("Multiplayer"),
                itemName = new MenuTextInputItem("Player name", ItemFinished, ItemChanged)
                {
                    limit = Consts.NAME_CHAR_LIMIT,
                    placeholder = "Your name here",
                    tip = "Changes your in-game."
                },

                // Crosshair.
                new MenuLabelItem("Crosshair") { paddingTop = 20, },
                itemCrosshairType = new MenuOptionItem(Manager.textureIconsMenu, "Crosshair type", ItemChanged)
                {
                    tip = "Changes the appearance of your crosshair."
                },
                itemCrosshairColor = new MenuOptionItem(Manager.textureIconsMenu, "Crosshair color", ItemChanged)
                {
                    tip = "Changes the color of your crosshair."
                },
                itemCrosshairTranslucent = new MenuOptionItem(Manager.textureIconsMenu, "Crosshair color translucent", ItemChanged)
                {
                    tip = "Is the crosshair's color opaque or translucent?"
                },
                  
                // UI 
                new MenuLabelItem("UI") { paddingTop = 20 },
                itemMinimapToggle = new MenuOptionItem(Manager.textureIconsMenu, "Minimap mode", ItemChanged)
                {
                    tip = "Changes how you activate your minimap."
                },
                itemOverlayToggle = new MenuOptionItem(Manager.textureIconsMenu, "Overlay mode", ItemChanged)
                {
                    tip = "Changes how you activate your overlay."
                },
                itemOverlayName = new MenuOptionItem(Manager.textureIconsMenu, "Overlay name", ItemChanged)
                {
                    tip = "Enables or disables the name in your own overlay."
                },

                // Back
                menuMain.cancelItem,
            });
            // The preview must exist before ReloadContent, which writes its type, color and
            // translucency, and before ItemChanged runs, since that handler writes the same
            // fields.
            crosshair = new Crosshair();
            base.LoadContent();

            // Reload content.
            ReloadContent();
        }

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void ReloadContent()
        {
            // Resize background
            boxMain.Height = Manager.Configuration.screenHeight;

            // Refresh the menu.
            menuMain.Refresh();

            // Network.
            itemName.Value = Manager.Configuration.mpPlayerName;

            // UI
            itemMinimapToggle.ResetItems();
            // Each option list is reset before its choices are added, because ReloadContent runs
            // again after every Apply.
            itemMinimapToggle.AddItems(new object[] { "Hold", "Toggle" });
            // A true setting selects index 1 and false selects index 0, matching the "== 1" checks
            // in Apply.
            itemMinimapToggle.ChangeOption((Manager.Configuration.mpMinimapToggle) ? 1 : 0);
            itemOverlayToggle.ResetItems();
            itemOverlayToggle.AddItems(new object[] { "Hold", "Toggle" });
            itemOverlayToggle.ChangeOption((Manager.Configuration.mpOverlayToggle) ? 1 : 0);
            itemOverlayName.ResetItems();
            itemOverlayName.AddItems(new object[] { "Hide", "Show" });
            itemOverlayName.ChangeOption((Manager.Configuration.mpOverlayName) ? 1 : 0);
            itemCrosshairType.ResetItems();
            // The choices come from the enum itself, so a value added to CrosshairType shows up
            // here without other changes to this screen.
            foreach (CrosshairType item in Enum.GetValues(typeof(CrosshairType)))
                itemCrosshairType.AddItems(new object[] { item.ToString() });
            // The saved enum value is used directly as the option index, which relies on the same
            // ordering rule as ItemChanged.
            itemCrosshairType.ChangeOption((int)Manager.Configuration.mpCrosshairType);
            itemCrosshairColor.ResetItems();
            foreach (CrosshairColor item in Enum.GetValues(typeof(CrosshairColor)))
                itemCrosshairColor.AddItems(new object[] { item.ToString() });
            itemCrosshairColor.ChangeOption((int)Manager.Configuration.mpCrosshairColor);
            itemCrosshairTranslucent.ResetItems();
            itemCrosshairTranslucent.AddItems(new object[] { "No", "Yes" });
            itemCrosshairTranslucent.ChangeOption((Manager.Configuration.mpCrosshairTranslucent) ? 1 : 0);

            // Edit crosshair.
            crosshair.type = Manager.Configuration.mpCrosshairType;
            crosshair.color = Manager.Configuration.mpCrosshairColor;
            crosshair.translucent = Manager.Configuration.mpCrosshairTranslucent;

            // Changed now resets.
            Changed = false;
        }

        /// <summary>
        /// Inherited from Telrerex.Game.Core.Screen
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Update menu.
            menuMain.Update();

            // Update crosshair.
            Vector2 pos = itemCrosshairType.Position;
            // Vector2 is a struct, so pos is a copy. Moving it 30 left and 12 down places the
            // preview beside the crosshair type row without moving the item.
            pos.X -= 30;
            pos.Y += 12;
            crosshair.Position = pos;
            // The spread comes from the previous frame's simulation value; the new value is
            // computed below.
            crosshair.Spread = spreadSimulationAmount;
            // Index 3 is the crosshair type item, so the preview is hidden whenever the menu
            // reports that row as not visible.
            crosshair.visible = menuMain.IsItemVisible(3);
            crosshair.Update();

            // Simulate spread
            spreadSimulationAmount += Globals.Delta * 3 * spreadSimulationDir;
            // The spread bounces between 0 and 6 at 3 per unit of Delta. For example, rising from
            // 5.95 with a step of 0.1 gives 6.05, which is clamped to 6; the direction reverses
            // and Hit plays once. A sweep from 0 to 6 takes 2 units of Delta.
            if (spreadSimulationAmount <= 0 || spreadSimulationAmount >= 6)
            {
                spreadSimulationAmount = MathHelper.Clamp(spreadSimulationAmount, 0, 6);
                spreadSimulationDir *= -1;
                crosshair.Hit();
            }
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
            // The preview is drawn after the menu so it sits on top, and it is skipped while its
            // row is hidden.
            if (crosshair.visible)
                crosshair.Draw(Manager.Batch);

            // End draw process.
            Manager.Batch.End();
        }

        /// <summary>
        /// Save all changes.
        /// </summary>
        private void Apply()
        {
            // With no edits, nothing is written or saved.
            if (!Changed)
                return;

            // Network.
            Manager.Configuration.mpPlayerName = itemName.Value;

            // UI
            Manager.Configuration.mpMinimapToggle = (itemMinimapToggle.optionCurrent == 1);
            Manager.Configuration.mpOverlayToggle = (itemOverlayToggle.optionCurrent == 1);
            Manager.Configuration.mpOverlayName = (itemOverlayName.optionCurrent == 1);
            // These casts follow the same index-to-enum rule as ItemChanged, so the saved values
            // match what the preview showed.
            Manager.Configuration.mpCrosshairType = (CrosshairType)itemCrosshairType.optionCurrent;
            Manager.Configuration.mpCrosshairColor = (CrosshairColor)itemCrosshairColor.optionCurrent;
            Manager.Configuration.mpCrosshairTranslucent = (itemCrosshairTranslucent.optionCurrent == 1);

            // Save!
            Manager.Configuration.Save(true);

            // Reload screen.
            ReloadContent();
            // The flag ends false, so the Back handler treats the screen as having nothing left to
            // save.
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
