/*
 * Finds servers on the local network and lists them with their details and pings. FetchServerList
 * clears the list and starts a worker that broadcasts a Lidgren discovery request to each port
 * from 27100 to 27199. Each reply reaches GotMessage on the network callback, which builds a
 * MenuServerItem and puts it in the serversFound queue. Update takes items off that queue and adds
 * them to itemServers and the menu on the game thread. The refresh and ping timers, and the ping
 * worker that reads them, work as in the favourites screen, with lastPingTime reaching 0
 * triggering a ping pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;
using Telrerex.Game.Core;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Game.Screens
{
    /// <summary>
    /// Unlike the favourites screen, the list is rebuilt from network replies on every refresh, and
    /// nothing is read from or written to disk.
    /// </summary>
    internal class ScreenBrowserListLan : Screen
	{
		private Box boxMain;

        private Menu menuMain;
        private MenuStandardItem itemRefresh;
        private MenuLabelItem itemIndicator;
        /// <summary>
        /// Items are added and cleared under its lock. The ping worker copies it under the same
        /// lock before walking it.
        /// </summary>
        private List<MenuServerItem> itemServers = new List<MenuServerItem>();
        private ConcurrentQueue<MenuServerItem> serversFound = new ConcurrentQueue<MenuServerItem>();  // Found by the network callback, listed by Update

        private BackgroundWorker serverWorker;
        private BackgroundWorker pingWorker;
        private float lastPingTime = -1f;

        private NetPeerConfiguration config;
        private NetClient client;

        public Action<MenuServerItem> ServerOpened;

        /// <summary>
        /// Set to -1 while discovery runs, which makes the indicator show the fetching text, and to
        /// 1 once all requests are sent. Update counts it down and re-enables Refresh when it
        /// reaches 0.
        /// </summary>
        private float lastRefreshTime = 0f;

        #region Standard Functions
        public override void LoadContent()
        {
            CanFocus = true;

            // Background Box
            boxMain = new Box(Globals.TextureBlank, 0f, 0f, 800f, 0f, Color.Black * 0.8f);

            // Create menu
            menuMain = new Menu(Manager, "Browse LAN") { cancelKey = Manager.Configuration.KEY_OPTION_CANCEL };
            menuMain.cancelItem = new MenuStandardItem("Back", delegate { Group.CloseLast(true); }) { tip = "Goes back to the previous screen." };

            // Handy actions
            ServerOpened = new Action<MenuServerItem>(
                delegate(MenuServerItem obj)
                {
                    Group.Open(new ScreenBrowserDetail(this, obj.endPoint, true), false, true);
                });

            // Refresh throws away the current list and searches again, instead of updating
            // existing entries.
            menuMain.AddItems(itemRefresh = new MenuStandardItem("Refresh", 
                                                                 delegate
                                                                 { 
                                                                     FetchServerList(); 
                                                                 }) { tip = "Tries to fetch new servers from the local area network." },
                              menuMain.cancelItem,
                              itemIndicator = new MenuLabelItem(" "));

            
            base.LoadContent();

			// pingWorker is still null at this point, so ReloadContent does not start it, and the
			// worker is started a few lines below.
			ReloadContent();

            // Create Networking Shit
            config = new NetPeerConfiguration("Telrerex_v" + Constants.Version);

            config.SetMessageTypeEnabled(NetIncomingMessageType.Data, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.Receipt, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.DiscoveryRequest, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.DiscoveryResponse, true);
            config.SetMessageTypeEnabled(NetIncomingMessageType.WarningMessage, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.ErrorMessage, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.UnconnectedData, false);

            client = new NetClient(config);
            // GotMessage may run outside Update, so it hands new items over through the queue
            // instead of changing the menu itself.
            client.RegisterReceivedCallback(new SendOrPostCallback(GotMessage));
            client.Start();
            
            serverWorker = new BackgroundWorker();
            serverWorker.DoWork += ServerWorkerExecute;
            serverWorker.WorkerSupportsCancellation = true;
            
            pingWorker = new BackgroundWorker();
            pingWorker.DoWork += PingWorkerExecute;
            pingWorker.WorkerSupportsCancellation = true;

            pingWorker.RunWorkerAsync();

            // Load LAN servers
            FetchServerList();
        }
        public override void ReloadContent()
        {
            boxMain.Height = Manager.Configuration.screenHeight;
            menuMain.Refresh();

            if (pingWorker != null && !pingWorker.IsBusy)
            {
                pingWorker.RunWorkerAsync();
            }
        }

        public override void UnloadContent()
        {
            if (client != null)
            {
                client.Shutdown("");
                client = null;
            }
            base.UnloadContent();

            if (pingWorker.IsBusy)
            {
                pingWorker.CancelAsync();
            }
            if (serverWorker.IsBusy)
            {
                serverWorker.CancelAsync();
            }
        }
        
        public override void Update(GameTime gameTime)
        {
            // The countdown starts only after the server worker has finished. For example, if
            // Delta is 0.25, Refresh comes back four updates after the broadcast pass ends.
            if (lastRefreshTime > 0f && !serverWorker.IsBusy)
            {
                lastRefreshTime -= Globals.Delta;
                if (lastRefreshTime <= 0f)
                {
                    lastRefreshTime = 0f;
                    itemRefresh.enabled = true;
                    UpdateIndicator();
                }
            }

            if (lastPingTime > 0f)
            {
                // Clamped to exactly 0 because the ping worker's loop only acts when the value
                // equals 0.
                lastPingTime = Math.Max(0f, lastPingTime - Globals.Delta);
            }

            MenuServerItem server;
            // Draining the queue here keeps every change to the menu on the game thread. Each item
            // found gets its own indicator update.
            while (serversFound.TryDequeue(out server))
            {
                lock (itemServers)
                {
                    itemServers.Add(server);
                }
                menuMain.AddItems(server);
                UpdateIndicator();
            }
            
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
        #endregion

        #region Server Workers
        private void UpdateIndicator()
        {
            if (lastRefreshTime < 0)
            {
                itemIndicator.Label = "Fetching server list...";
            }
            else
            {
                itemIndicator.Label = String.Format("{0} server{1}", itemServers.Count, itemServers.Count != 1 ? "s" : "");
            }
        }

        /// <summary>
        /// Cancels and waits for any previous pass, because a busy BackgroundWorker cannot be
        /// started again.
        /// </summary>
        private void FetchServerList()
        {

            if (serverWorker.IsBusy)
            {
                serverWorker.CancelAsync();
            }
            SpinWait.SpinUntil(() => !serverWorker.IsBusy);

            // Empty server list
            menuMain.RemoveItems(new List<MenuItem>(itemServers));
            lock (itemServers)
            {
                itemServers.Clear();
            }
            serversFound.Clear();

            itemRefresh.enabled = false;
            lastRefreshTime = -1f;
            lastPingTime = -1f;

            UpdateIndicator();

            serverWorker.RunWorkerAsync();
        }

        private void ServerWorkerExecute(object sender, DoWorkEventArgs e)
        {
            try
            {
                var ports = new List<Int32>();
                // Builds the 100 ports from 27100 to 27199 inclusive, and one local discovery
                // broadcast is sent per port.
                for (var i = 27100; i < 27200; i++)
                {
                    ports.Add(i);
                }

                foreach (var port in ports)
                {
                    if (serverWorker.CancellationPending)
                    {
                        return;
                    }

                    client.DiscoverLocalPeers(port);

                }

                // Reached only when no cancellation cut the loop short. The values re-enable
                // Refresh one time unit later and start pinging after half a unit.
                lastRefreshTime = 1f;
                lastPingTime = 0.5f;

                UpdateIndicator();
            }
            catch (Exception ex)
            {
                Manager.Console.Write(String.Format("{0}", ex), ManagerConsole.COLOR_WARN);
            }
        }
        private void PingWorkerExecute(object sender, DoWorkEventArgs e)
        {
            while (!pingWorker.CancellationPending && Updating)
            {
                if (lastPingTime == 0)
                {
                    // The list is copied under its lock so pinging can take several seconds while
                    // Update keeps adding servers.
                    MenuServerItem[] servers;
                    lock (itemServers)
                    {
                        servers = itemServers.ToArray();
                    }
                    foreach (var item in servers)
                    {
                        if (pingWorker.CancellationPending)
                        {
                            return;
                        }
                        try
                        {
                            // A ping of -2 marks the item as being pinged, -1 marks a failure or
                            // timeout, and any other value is the round-trip time in milliseconds,
                            // with a 500 ms limit per server.
                            item.ChangeServerPing(-2, true);
                            using var ping = new System.Net.NetworkInformation.Ping();
                            PingReply reply = ping.Send(item.endPoint.Address, 500);
                            item.ChangeServerPing((int)(reply.Status == IPStatus.Success ? reply.RoundtripTime : -1), true);
                        }
                        catch
                        {
                            item.ChangeServerPing(-1, true);
                        }
                    }
                    lastPingTime = 10;
                    Manager.Console.Write(String.Format("Pinged {0} servers", itemServers.Count), ManagerConsole.COLOR_DEBUG);
                }
            }
        }
        #endregion

        #region Networking Shit
        private void GotMessage(object peer)
        {
            var client = (NetClient)peer;
            var msg = client.ReadMessage();
            switch (msg.MessageType)
            {
                case NetIncomingMessageType.DiscoveryResponse:
                    
                    // A server answering on more than one of the broadcast ports, or in more than
                    // one pass, yields one item per reply. UpdateIndicator here still shows the
                    // old count, since the item joins itemServers only in Update.
                    var server = ServerCreate(msg.SenderEndPoint, msg);
                    if (server != null)
                    {
                        serversFound.Enqueue(server);
                    }
                    UpdateIndicator();
                    break;

                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.ErrorMessage:
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                    Manager.Console.Write(msg.ReadString(), ManagerConsole.COLOR_DEBUG);
                    break;

            }
            client.Recycle(msg);
        }
        #endregion

        #region Server Panel Functions
        /// <summary>
        /// Builds a complete item from a discovery reply. The first 16-bit value is skipped and the
        /// fields are then read in the order the server writes them. The ping starts at -2 until
        /// the ping worker measures it.
        /// </summary>
        private MenuServerItem ServerCreate(IPEndPoint endPoint, NetIncomingMessage incoming)
        {
            var item = new MenuServerItem(this.Manager.textureIconsMenu, ServerOpened);
            item.UpdateWidth(menuMain.ItemWidth);
            item.endPoint = endPoint;
            try
            {
                incoming.ReadInt16();
                item.ChangeServerInfo(endPoint.Address.ToString(),      // IP
                                      endPoint.Port,                    // Port 
                                      incoming.ReadString(),            // Title 
                                      incoming.ReadString(),            // Current Mission
                                      incoming.ReadInt32(),             // Max Players
                                      incoming.ReadInt32(),             // Current Players
                                      incoming.ReadBoolean(),           // Lock
                                      -2);                              // Ping
            }
            catch (Exception)
            {
                // A reply that is too short or malformed throws while being read, and returning
                // null keeps it out of the queue.
                return null;
            }

            return item;
        }
        #endregion
    }
}
