/*
 * Lets the player type a server address, port and password, saves them to the configuration and
 * connects. Apply writes the fields into Manager.Configuration and saves; ReloadContent then reads
 * the fields back from the configuration. Both the Connect item and Back run Apply first, so
 * leaving the screen also stores what was typed. Connect copies the saved values into Manager's
 * last-connect fields and opens the multiplayer screen.
 */
using System;


using Telrerex.Engine;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;
using Telrerex.Game.Core;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Telrerex.Game.Screens
{
    class ScreenBrowserDirect : Screen
    {
        Box boxMain;

        Menu menuMain;

        MenuStandardItem itemConnect;
        MenuTextInputItem itemServerIP;
        MenuTextInputItem itemServerPort;
        MenuTextInputItem itemServerPass;

        /// <summary>
        /// Empty callbacks handed to the text inputs at construction; the inputs keep the delegates
        /// that exist then.
        /// </summary>
        public Action ItemFinished;
        public Action ItemChanged;

        public override void LoadContent()
        {
            CanFocus = true;

            boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

            menuMain = new Menu(Manager, "Direct Connect", true);
            menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
            menuMain.cancelItem = new MenuStandardItem("Back", () => { 
                Apply(); Back(); 
            }) 
            { paddingVertical = 10, tip = "Goes back to the previous screen." };

            // Assigned before AddItems so the inputs get these delegates rather than null.
            ItemFinished = () =>
            {
            };
            ItemChanged = () =>
            {
            };

            menuMain.AddItems(new MenuItem[] {
                (itemServerIP = new MenuTextInputItem("Server IP", this.ItemFinished, this.ItemChanged)
                { limit = 50, placeholder = "Type the server's IP address here...", tip = "You can choose which IP you can connect to." }),
                (itemServerPort = new MenuTextInputItem("Server Port", this.ItemFinished, this.ItemChanged)
                { limit = 5, placeholder = "Type the server's port here...", tip = "You can choose which Port you can connect to. (1 to 65535)" }),
                (itemServerPass = new MenuTextInputItem("Password", this.ItemFinished, this.ItemChanged)
                { limit = 50, placeholder = "Type the server's password here...", masked = true, tip = "If the server you're trying to connect to requires a password, you can put it here." }),
                (itemConnect = new MenuStandardItem("Connect", () => {
                    Apply(); Connect();
                })
                { paddingVertical = 20, enabled = true, tip = "Connects to the specified IP and Port." }),

                menuMain.cancelItem
            });

            base.LoadContent();

            ReloadContent();
        }

        public override void ReloadContent()
        {
            boxMain.Height = Manager.Configuration.screenHeight;

            menuMain.Refresh();

            // Overwrites the input fields with saved values, so anything typed but not applied is
            // replaced.
            itemServerIP.Value = Manager.Configuration.serverIP;
            itemServerPort.Value = Manager.Configuration.serverPort.ToString();
            itemServerPass.Value = Manager.Configuration.serverPass;
        }

        public override void Update(GameTime gameTime)
        {
            menuMain.Update();
        }

        public override void UpdateInput(GameTime gameTime)
        {
            menuMain.UpdateInput();
        }
        public override void Draw(GameTime gameTime)
        {
            Manager.Batch.Begin();

            boxMain.Draw(Manager.Batch);

            menuMain.Draw(Manager.Batch);

            Manager.Batch.End();
        }

        void Apply()
        {
            // Falls back to 27100 when the text is not an integer; for example "abc" becomes
            // 27100, which ReloadContent then shows in the field.
            var port = 27100;
            if (!Int32.TryParse(itemServerPort.Value, out port))
                port = 27100;

            Manager.Configuration.serverIP = itemServerIP.Value;
            Manager.Configuration.serverPass = itemServerPass.Value;
            Manager.Configuration.serverPort = port;
            // Saves the configuration at once, so the values persist even if the connection is
            // never made.
            Manager.Configuration.Save(true);

            ReloadContent();
        }

        void Connect()
        {
            // ScreenMultiplayer takes its target from these Manager fields, filled from the
            // configuration just saved by Apply.
            Manager.lastConnectValid = true;
            Manager.lastConnectIP = Manager.Configuration.serverIP;
            Manager.lastConnectPort = Manager.Configuration.serverPort;
            Manager.lastConnectPass = Manager.Configuration.serverPass;

            Manager.AddScreen(new ScreenMultiplayer());
        }

        void Back()
        {
            Group.CloseLast();
        }
    }
}
