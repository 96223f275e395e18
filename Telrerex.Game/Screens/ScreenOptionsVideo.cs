/*
 * Shows video options: resolution, fullscreen, vertical sync, texture sampling and mouse trapping.
 * ReloadContent builds each option list and selects the entry that matches Manager.Configuration.
 * The resolution list comes from the default graphics adapter's display modes that are at least
 * 800 by 600. Edits only set the changed flag. Apply parses the chosen resolution text, writes all
 * values, applies the resolution, saves and rebuilds the lists. The Back item offers to apply
 * pending edits and then closes the screen.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;

using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
    /// <summary>
    /// Options for the game.
    /// </summary>
    class ScreenOptionsVideo : Screen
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
        /// Video // Resolution selection
        /// </summary>
        private MenuOptionItem itemResolution;

        /// <summary>
        /// Video // Toggle fullscreen
        /// </summary>
        private MenuOptionItem itemFullscreen;

        /// <summary>
        /// Video // Toggle vertical screen sync
        /// </summary>
        private MenuOptionItem itemVsync;

        /// <summary>
        /// Video // Toggle mouse trapping
        /// </summary>
        private MenuOptionItem itemMousetrap;

        /// <summary>
        /// Video // Sampler detail type
        /// </summary>
        private MenuOptionItem itemSampling;

        /// <summary>
        /// Events for menu.
        /// </summary>
        public Action ItemChanged;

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
            menuMain = new Menu(Manager, "Video Options", false);
            menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
            // With pending edits a confirm dialog offers to apply them; either answer ends in
            // Back, and without edits Back runs at once.
            menuMain.cancelItem = new MenuStandardItem("Back", delegate
            {
                if (Changed)
                {
                    Manager.ShowConfirm("Save changes", "You changed some settings. Do you want to apply them?", delegate
                    {
                        // Apply runs first, so the resolution change and save happen before the
                        // screen closes.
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
            // Edits only mark the screen as changed; nothing takes effect until Apply.
            ItemChanged = delegate
            {
                Changed = true;
            };
            // Item order here affects display only; Apply and ReloadContent reach every item
            // through its field, not by index.
            menuMain.AddItems(new MenuItem[]
            {
                // Video
                itemResolution = new MenuOptionItem(Manager.textureIconsMenu, "Resolution", ItemChanged)
                {
                    tip = "Changes the game's resolution to one that's compatible with your screen."
                },
                itemFullscreen = new MenuOptionItem(Manager.textureIconsMenu, "Fullscreen", ItemChanged)
                {
                    tip = "Should the game occupy the whole screen?"
                },
                itemVsync = new MenuOptionItem(Manager.textureIconsMenu, "Vertical sync", ItemChanged)
                {
                    tip = "This locks the game draws with your screen's refresh rate, to avoid vertical tearing."
                },
                itemSampling = new MenuOptionItem(Manager.textureIconsMenu, "Texture sampling", ItemChanged)
                {
                    tip = "Controls the filtering and detail of textures.\n\"Anisotropic\" is the slowest, and \"Point\" is the fastest (but has noticeable aliasing)."
                },
                itemMousetrap = new MenuOptionItem(Manager.textureIconsMenu, "Trap mouse inside window", ItemChanged) {
                    tip = "Determines the mode in which the mouse will remain inside of the game window.\nSwitching apps will cancel the behavior until the game is back in focus."
                },

                // Back
                menuMain.cancelItem,
            });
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

            // Fullscreen.
            itemFullscreen.ResetItems();
            // Index 1 is "On". Apply reads fullscreen and vertical sync by comparing the displayed
            // text with "On", so renaming these choices changes what is stored.
            itemFullscreen.AddItems(new object[] { "Off", "On" });
            itemFullscreen.ChangeOption((Manager.Configuration.screenFull) ? 1 : 0);

            // Sampling method.
            itemSampling.ResetItems();
            itemSampling.AddItems(new object[] { "Linear", "Point", "Anisotropic" });
            // The saved number is the option index (0 Linear, 1 Point, 2 Anisotropic), so
            // reordering this list changes what stored values mean.
            itemSampling.ChangeOption(Manager.Configuration.screenSampling);

            // Vertical sync.
            itemVsync.ResetItems();
            itemVsync.AddItems(new object[] { "Off", "On" });
            itemVsync.ChangeOption((Manager.Configuration.screenVsync) ? 1 : 0);

            // Mouse trapping.
            itemMousetrap.ResetItems();
            itemMousetrap.AddItems(new object[] { "Off", "Fullscreen", "Always" });
            // The saved number is the option index here too (0 Off, 1 Fullscreen, 2 Always), and
            // Apply stores the index back unchanged.
            itemMousetrap.ChangeOption(Manager.Configuration.screenMousetrap);

            // Resolution.
            itemResolution.ResetItems();
            // resIndex counts only modes that pass the size filter, so it equals each added
            // entry's option index. With modes 640x480, 800x600 and 1280x720 and a saved size of
            // 1280x720, two entries are added and index 1 is selected.
            int resIndex = 0;
            foreach (DisplayMode disp in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes)
            {
                if (disp.Width >= 800 && disp.Height >= 600)
                {
                    itemResolution.AddItems(new object[] { String.Format("{0} x {1}", disp.Width, disp.Height) });
                    // If the saved size is not listed, no ChangeOption call is made here. If it
                    // appears more than once, each match selects again and the last one stays.
                    if (disp.Width == Manager.Configuration.screenWidth && disp.Height == Manager.Configuration.screenHeight)
                        itemResolution.ChangeOption(resIndex);
                    resIndex++;
                }
            }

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
            if (!Changed)
                return;

            // Parse the value.
            string[] resStrings = itemResolution.Value.Split(new char[] { 'x', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Value is text such as "1280 x 720". Splitting on 'x' and space and dropping empty
            // pieces leaves "1280" and "720", which are parsed with the project's number style and
            // culture.
            int resWidth = Int32.Parse(resStrings[0], Constants.NumberStyle, Constants.NumberCulture);
            int resHeight = Int32.Parse(resStrings[1], Constants.NumberStyle, Constants.NumberCulture);

            // Video.
            Manager.Configuration.screenFull = itemFullscreen.Value == "On";
            Manager.Configuration.screenVsync = itemVsync.Value == "On";
            // The option index is stored directly, matching how ReloadContent selects it.
            Manager.Configuration.screenSampling = itemSampling.optionCurrent;
            Manager.Configuration.screenMousetrap = itemMousetrap.optionCurrent;
            // The new size and fullscreen flag are set first, then ChangeResolution applies them;
            // this runs on every Apply, even when only another option changed.
            Manager.Configuration.ChangeResolutionValues(resWidth, resHeight, Manager.Configuration.screenFull);
            Manager.Configuration.ChangeResolution(null);

            // Save!
            Manager.Configuration.Save(true);

            // Reload screen.
            ReloadContent();
            // The flag ends false, so the Back handler sees no pending edits after applying.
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
