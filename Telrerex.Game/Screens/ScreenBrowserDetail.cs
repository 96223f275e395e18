/*
 * Shows the details of one server, queried over Lidgren discovery, with join, refresh, favourite
 * and copy-address actions. LoadContent builds the menu and labels, starts a background ping loop
 * and a NetClient, then sends the first discovery request. Replies reach GotMessage, which fills
 * the labels through UpdateServerInfo, while Update runs three timers: a request timeout, a
 * refresh cooldown and a ping countdown. The ping worker and Update share lastPingTime and pinged;
 * the worker writes results into pinged, and Update hands them to UpdateServerPing.
 */
using System;
using System.Linq;
using System.Threading;

using Lidgren.Network;

using System.ComponentModel;

using System.Net;
using System.Net.Sockets;

using Telrerex.Engine;
using Telrerex.Game.Core;
using Telrerex.Engine.Variables;
using Telrerex.Engine.Interface;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Color = Microsoft.Xna.Framework.Color;

using System.Security.Cryptography;
using System.Net.NetworkInformation;


namespace Telrerex.Game.Screens
{
    class ScreenBrowserDetail : Screen
    {
        /// <summary>
        /// Seconds the worker waits between pings, counted down by Update.
        /// </summary>
        public const float PING_TIMEOUT = 10f;
        /// <summary>
        /// Seconds a discovery request may go unanswered before Update calls RefreshFailed.
        /// </summary>
        public const float REQUEST_TIMEOUT = 2f;
        /// <summary>
        /// Seconds after an answer or a failure before the Refresh item is enabled again.
        /// </summary>
        public const float REFRESH_TIMEOUT = 1f;
        /// <summary>
        /// Width of the info panel, used both to wrap name and map text and to place the panel that
        /// far left of the menu's right edge.
        /// </summary>
        public const int INFO_WIDTH = 340;

        Box boxMain;

        Menu menuMain;

        MenuLabelItem itemStatus;
        MenuStandardItem itemConnect;
        MenuStandardItem itemRefresh;
        MenuStandardItem itemFavourite;
        MenuStandardItem itemCopyToClipb;

        BackgroundWorker pingWorker;

        NetPeerConfiguration config;
        NetClient client;
        IPEndPoint endPoint;

        Label labelName;
        Label labelMap;
        Label labelIP;
        Label labelRegion;
        Label labelSlots;
        Label labelPing;

        /// <summary>
        /// Source rectangles in the menu icon texture; UpdateServerPing moves spriteIconPing.X to
        /// pick a ping quality icon.
        /// </summary>
        Rectangle spriteIconPassword = new Rectangle(48, 16, 16, 16);
        Rectangle spriteIconSlots = new Rectangle(32, 16, 16, 16);
        Rectangle spriteIconPing = new Rectangle(80, 0, 16, 16);
        Vector2 positionIconPassword;
        Vector2 positionIconSlots;
        Vector2 positionIconPing;

        /// <summary>
        /// Set only when a discovery reply carries a version equal to Constants.Version; it gates
        /// the Join item.
        /// </summary>
        bool hasVersion = false;
        bool hasPassword = false;
        bool status { get; set; }

        /// <summary>
        /// When false, Join stays disabled whatever the server reports.
        /// </summary>
        bool allowConnect = true;
        /// <summary>
        /// Seconds since the last request; -1 stops the timeout check in Update.
        /// </summary>
        float lastRequestTime = 0;
        /// <summary>
        /// Cooldown left before Refresh is enabled; -1 or 0 means no cooldown is running.
        /// </summary>
        float lastRefreshTime = 1;
        /// <summary>
        /// Countdown to the next ping; the worker pings only when it is exactly 0, and the start
        /// value -1 holds pinging off until the first UpdateServerInfo sets 0.5.
        /// </summary>
        float lastPingTime = -1;
        int pinged = int.MinValue;  // Set by the ping worker, shown by Update (int.MinValue: nothing new)

        /// <summary>
        /// Screen this one was opened from; if it is the favourites list, it is reloaded after a
        /// favourite change.
        /// </summary>
        Screen previous;

        public ScreenBrowserDetail(Screen previous, IPEndPoint endPoint, bool connect = true)
        {
            this.previous = previous;
            this.endPoint = endPoint;
            this.allowConnect = connect;
        }

        public override void LoadContent()
        {
            // Join and Refresh start disabled and are enabled only by UpdateServerInfo or the
            // cooldown in Update.
            CanFocus = true;

            boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

            menuMain = new Menu(Manager, "Server details", true);
            menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
            menuMain.cancelItem = new MenuStandardItem("Back", () => { 
                Group.CloseLast(); 
            }) 
            { paddingVertical = 20, tip = "Goes back to the previous screen." };

            menuMain.AddItems(new MenuItem[] {
                (itemStatus = new MenuLabelItem("Status unknown")
                { tip = "This will indicate the status of the server." }),

                (itemConnect = new MenuStandardItem("Join this server", () =>
                {
                    // We don't have a password!
                    if (!this.hasPassword)
                        Connect(endPoint.Address.ToString(), endPoint.Port);
                    else
                        Group.Open(new ScreenPrompt("This server needs a password", "Password", true)
                        {
                            Cancel = () => { Group.CloseLast(); },
                            Confirm = (pass) => { 
                                // The prompt is closed before Connect so it is not left above the
                                // game screen.
                                Group.CloseLast();
                                Connect(endPoint.Address.ToString(), endPoint.Port, pass); 
                            }
                        });
                })
                { tip = "Tries to join the server.", enabled = false }),
                (itemRefresh = new MenuStandardItem("Refresh info", () =>
                {
                    Refresh();
                })
                { tip = "Tries to fetch new info from this server.", enabled = false }),
                (itemFavourite = new MenuStandardItem("Favourite", () =>
                {
                })),
                (itemCopyToClipb = new MenuStandardItem("Copy IP address", () =>
                {
                    // Writes "address:port", which Direct Connect and the IP label also use as
                    // their address form.
                    ApplyToClipboard(string.Format("{0}:{1}", endPoint.Address, endPoint.Port));

                    menuMain.ChangeCurrentTip(-1, "Copied to clipboard!");
                })
                { tip = "Tries to copy this server's address and port into your clipboard so you can share it." }),

                menuMain.cancelItem
            });

            labelName = new Label(Program.fontSubtitle, "n/a")
            { Color = Color.White };
            labelMap = new Label(Program.fontChat, "n/a")
            { Color = Color.White };

            labelIP = new Label(Program.fontChat, string.Format("{0}:{1}", endPoint.Address, endPoint.Port))
            { Color = Color.White * 0.6f };

            labelRegion = new Label(Program.fontChat, "Region: n/a")
            { Color = Color.White * 0.6f };

            labelSlots = new Label(Program.fontChat, "n/a")
            { Color = Color.White * 0.6f };

            labelPing = new Label(Program.fontChat, "n/a")
            { Color = Color.White * 0.6f };

            base.LoadContent();

            // Runs while pingWorker is still null, so the worker start inside ReloadContent is
            // skipped here and happens just below.
            ReloadContent();

            pingWorker = new BackgroundWorker();
            pingWorker.DoWork += new DoWorkEventHandler(PingWorkerExecute);
            pingWorker.WorkerSupportsCancellation = true;
            pingWorker.RunWorkerAsync();

            // The application identifier embeds Constants.Version.
            config = new NetPeerConfiguration(string.Format("Telrerex_v{0}", Constants.Version));
            // Of the listed message types only DiscoveryResponse is enabled, so GotMessage mostly
            // receives the replies to DiscoverKnownPeer.
            config.SetMessageTypeEnabled(NetIncomingMessageType.Data, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.Receipt, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.DiscoveryRequest, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.DiscoveryResponse, true);
            config.SetMessageTypeEnabled(NetIncomingMessageType.WarningMessage, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.ErrorMessage, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.UnconnectedData, false);

            client = new NetClient(config);
            // Lidgren calls GotMessage for each incoming message.
            client.RegisterReceivedCallback(new
                SendOrPostCallback(GotMessage));
            client.Start();

            // Sets the favourite item's label, tip and action for whether the endpoint is already
            // a favourite.
            FavouriteButton();

            Refresh();
        }

        public override void ReloadContent()
        {
            boxMain.Height = Manager.Configuration.screenHeight;

            menuMain.Refresh();

            // Stacks the panel right of the menu: name, map, IP and region 5 px apart, then slots
            // and ping indented 26 px so their icons fit 26 px to their left.
            labelName.Position = new Vector2(menuMain.Right - INFO_WIDTH, menuMain.TitleBottom + 40);
            labelMap.Position = new Vector2(labelName.Left, labelName.Bottom + 5);
            labelIP.Position = new Vector2(labelName.Left, labelMap.Bottom + 5);
            labelRegion.Position = new Vector2(labelName.Left, labelIP.Bottom + 5);
            labelSlots.Position = new Vector2(labelName.Left + 26, labelRegion.Bottom + 30);
            labelPing.Position = new Vector2(labelName.Left + 26, labelSlots.Bottom + 5);

            positionIconPassword = new Vector2(labelName.Left - 30, labelName.Top + 5);
            positionIconSlots = new Vector2(labelSlots.Left - 26, labelSlots.Top);
            positionIconPing = new Vector2(labelPing.Left - 26, labelPing.Top);

            // Every ReloadContent also restarts the ping loop if it has exited, such as after
            // Updating turned false.
            if (pingWorker != null && !pingWorker.IsBusy)
                pingWorker.RunWorkerAsync();
        }

        public override void UnloadContent()
        {
            if (client != null)
            {
                // Shuts the Lidgren client down and drops it; the ping worker is asked to stop
                // after the base unload.
                client.Shutdown("");
                client = null;
            }

            base.UnloadContent();

            if (pingWorker.IsBusy)
                pingWorker.CancelAsync();
        }

        public override void Update(GameTime gameTime)
        {
            // The timeout runs only while a request is pending: Refresh disables the item and sets
            // 0, and UpdateServerInfo sets -1.
            if (!itemRefresh.enabled && lastRequestTime != -1)
            {
                lastRequestTime += Globals.Delta;

                if (lastRequestTime >= REQUEST_TIMEOUT)
                    RefreshFailed();
            }

            // Cooldown after a result: UpdateServerInfo sets 1 second, and when it falls to 0 or
            // below, Refresh is enabled again.
            if (lastRefreshTime > 0)
            {
                lastRefreshTime -= Globals.Delta;

                if (lastRefreshTime <= 0)
                    itemRefresh.enabled = true;
            }

            // Clamped at 0 because the worker checks for exactly 0; with a delta of 0.3 and 0.2
            // left, it lands on 0 rather than -0.1.
            if (lastPingTime > 0)
                lastPingTime = Math.Max(0, lastPingTime - Globals.Delta);

            // Interlocked.Exchange reads the worker's value and resets the int.MinValue marker in
            // one step, so a result is shown once.
            if (pinged != int.MinValue)
                UpdateServerPing(Interlocked.Exchange(ref pinged, int.MinValue));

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

            labelName.Draw(Manager.Batch);
            labelMap.Draw(Manager.Batch);
            labelIP.Draw(Manager.Batch);
            labelRegion.Draw(Manager.Batch);
            labelSlots.Draw(Manager.Batch);
            labelPing.Draw(Manager.Batch);

            Manager.Batch.Draw(Manager.textureIconsMenu, positionIconSlots,
                spriteIconSlots, labelSlots.Color);
            Manager.Batch.Draw(Manager.textureIconsMenu, positionIconPing,
                spriteIconPing, labelPing.Color);

            // The password icon is drawn in the ping label's color, next to the name.
            if (hasPassword)
                Manager.Batch.Draw(Manager.textureIconsMenu, positionIconPassword,
                    spriteIconPassword, labelPing.Color);

            Manager.Batch.End();
        }

        void Connect(string ip, int port, string password = "")
        {
            // Stores the connect target on Manager for ScreenMultiplayer to use; the address and
            // port are taken from endPoint.
            Manager.lastConnectValid = true;
            Manager.lastConnectIP = endPoint.Address.ToString();
            Manager.lastConnectPort = endPoint.Port;
            Manager.lastConnectPass = password;

            Manager.AddScreen(new ScreenMultiplayer());
        }

        void FavouriteAdd()
        {
            ScreenBrowserListFavourites.FavouriteAdd(endPoint);

            // The previous favourites screen is reloaded so its list matches the change.
            if (previous is ScreenBrowserListFavourites)
                ((ScreenBrowserListFavourites)previous).LoadFavourites();

            FavouriteButton();

            menuMain.ChangeCurrentTip(-1, "Added to favourites!");
        }

        void FavouriteRemove()
        {
            ScreenBrowserListFavourites.FavouriteRemove(endPoint);

            if (previous is ScreenBrowserListFavourites)
                ((ScreenBrowserListFavourites)previous).LoadFavourites();

            FavouriteButton();

            menuMain.ChangeCurrentTip(-1, "Removed from favourites!");
        }

        void FavouriteButton()
        {
            // Switches the item between add and remove by replacing its label, tip and select
            // action, so one menu item serves both.
            if (ScreenBrowserListFavourites.Favourite(endPoint))
            {
                itemFavourite.Label = "Remove from favourites";
                itemFavourite.select = () =>
                {
                    FavouriteRemove();
                };
                itemFavourite.tip = "Removes this server from the favourites list.";
            }
            // Add to the favourite list!
            else
            {
                itemFavourite.Label = "Add to favourites";
                itemFavourite.select = () =>
                {
                    FavouriteAdd();
                };
                itemFavourite.tip = "Adds this server to the favourites list.";
            }
        }

        void ApplyToClipboard(string value)
        {
            // Copies through the Windows Forms clipboard as plain text.
            System.Windows.Forms.Clipboard.SetText(value, System.Windows.Forms.TextDataFormat.Text);
        }

        void Refresh()
        {
            // Disables Join, Refresh and Favourite until an answer or a timeout re-enables them.
            itemStatus.Label = "Fetching info...";
            itemConnect.enabled = false;
            itemRefresh.enabled = false;
            itemFavourite.enabled = false;

            // Starts the request timeout and stops any cooldown, so only the timeout branch in
            // Update is active.
            lastRequestTime = 0;
            lastRefreshTime = -1;

            // Sends a discovery request to this one endpoint; an answer comes back as a
            // DiscoveryResponse in GotMessage.
            client.DiscoverKnownPeer(endPoint);
        }

        void RefreshFailed()
        {
            // With no argument the ping shows "n/a", and UpdateServerInfo(false) resets the info
            // labels.
            UpdateServerPing();
            UpdateServerInfo(false);
        }

        void GotMessage(object peer)
        {
            var client = (NetClient)peer;
            var message = client.ReadMessage();
            switch (message.MessageType)
            {
                case NetIncomingMessageType.DiscoveryResponse:
                    {
                        try
                        {
                            // Reads must follow the server's field order: Int16 version, name,
                            // map, Int32 current slots, Int32 slot limit, password flag, region
                            // byte.
                            var version = message.ReadInt16();
                            var name = message.ReadString();
                            var map = message.ReadString();
                            var slotsCurrent = message.ReadInt32();
                            var slotsLimit = message.ReadInt32();
                            var password = message.ReadBoolean();
                            var region = (Region)message.ReadByte();

                            UpdateServerInfo(true, version, name, map, slotsCurrent, slotsLimit, password, region);
                        }
                        catch (Exception)
                        {
                            // A short or malformed reply throws while reading and is treated as a
                            // failed refresh.
                            this.hasVersion = false;
                            RefreshFailed();
                        }
                    }
                    break;

                case NetIncomingMessageType.ErrorMessage:
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                case NetIncomingMessageType.DebugMessage:
                    // Lidgren log messages go to the game console in debug color.
                    Manager.Console.Write(message.ReadString(), ManagerConsole.COLOR_DEBUG);
                    break;

                default:
                    break;
            }

            // Returns the message to Lidgren's pool after it has been read.
            client.Recycle(message);
        }
        
        void UpdateServerInfo(bool available, 
            short version = 0, string name = "", string map = "", 
            int slotsCurrent = 0, int slotsLimit = 0, bool password = false, Region region = Region.World)
        {
            labelIP.Text = string.Format("{0}:{1}", endPoint.Address, endPoint.Port);
            // Compares the reported version with this build's; on the failure path the default 0
            // is compared.
            hasVersion = Constants.Version == version;
            // Schedules a ping half a second after each answer or failure.
            lastPingTime = 0.5f;

            status = available;

            if (!status)
            {
                labelName.Text = "n/a";
                labelMap.Text = "n/a";
                labelRegion.Text = "Region: n/a";
                labelSlots.Text = "n/a";
                hasPassword = false;

                itemStatus.Label = "Unable to fetch info. Server might be offline.";
                // After a failure Join follows allowConnect alone, since no version is known.
                itemConnect.enabled = allowConnect;
                itemRefresh.enabled = false;
                itemFavourite.enabled = true;

                lastRequestTime = -1;
                lastRefreshTime = REFRESH_TIMEOUT;
            }
            else
            {
                // Name and map are wrapped to INFO_WIDTH so they stay inside the panel.
                labelName.Text = Label.Wrap(labelName.Font, name, INFO_WIDTH);
                labelMap.Text = Label.Wrap(labelMap.Font, map, INFO_WIDTH);
                labelRegion.Text = "Region: " + region.ToString();
                labelSlots.Text = string.Format("{0}/{1}", slotsCurrent, slotsLimit);
                hasPassword = password;

                // On a version mismatch the label reads, for a server reporting 5 to a client
                // built as 6, "Server online, incompatible (expected 6 but got 5)."
                itemStatus.Label = "Server online" + (
                    !hasVersion ? string.Format(", incompatible (expected {0} but got {1})", Constants.Version, version) : "") + ".";
                itemConnect.enabled = allowConnect && hasVersion;
                itemRefresh.enabled = false;
                itemFavourite.enabled = true;

                lastRequestTime = -1;
                lastRefreshTime = REFRESH_TIMEOUT;
            }

            // Relays out the panel, as new text changes label sizes and the positions stacked
            // under them.
            ReloadContent();
        }

        void UpdateServerPing(int ping = -1)
        {
            // -1 (failure or timeout) shows "n/a" and -2 shows "pinging..."; for example, 120
            // shows "120 ms" with the sprite at X 48 (91 to 150 ms).
            labelPing.Text = ping < 0 ? "n/a" : string.Format("{0} ms", ping);

            if (ping == -2)
            {
                labelPing.Text = "pinging...";

                spriteIconPing.X = 96;
            }
            else if (ping < 0)
                spriteIconPing.X = 80;
            else if (ping <= 90)
                spriteIconPing.X = 32;
            else if (ping <= 150)
                spriteIconPing.X = 48;
            else
                spriteIconPing.X = 64;

            ReloadContent();
        }

        void PingWorkerExecute(object sender, DoWorkEventArgs e)
        {
            // Runs until cancelled or the screen stops updating, polling lastPingTime and pinging
            // when Update has counted it down to 0.
            while (pingWorker.CancellationPending == false && Updating)
            {
                if (lastPingTime == 0)
                {
                    try
                    {
                        // -2 tells Update that a ping is running.
                        pinged = -2;

                        using Ping pingSender = new Ping();
                        // Blocks this worker thread for at most 500 ms.
                        PingReply reply = pingSender.Send(endPoint.Address, 500);

                        pinged = (int)(reply.Status == IPStatus.Success ? reply.RoundtripTime : -1);
                    }
                    catch
                    {
                        pinged = -1;
                    }

                    // Resets the countdown so the next ping comes about PING_TIMEOUT seconds
                    // later.
                    lastPingTime = PING_TIMEOUT;
                    Manager.Console.Write(string.Format("Pinged {0}", endPoint.Address), ManagerConsole.COLOR_DEBUG);
                }
            }
        }
    }
}
