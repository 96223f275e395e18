/*
 * Shows the player's favourite servers, kept one "address:port" per line in favourites.cfg under
 * Globals.Path, and fills in their details and pings. LoadContent builds the menu, a Lidgren
 * client that lets discovery responses through, and two background workers. LoadFavourites then
 * turns each file entry into a MenuServerItem and calls FetchServerList. The server worker sends a
 * discovery request to every listed endpoint, replies arrive in GotMessage, and ServerRefresh
 * writes each reply into the matching item. The game thread, both workers and the network callback
 * share itemServers and the two timers lastRefreshTime and lastPingTime, and the list is copied
 * under its lock before the workers or the callback walk it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;
using Telrerex.Game.Core;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Telrerex.Game.Screens
{
    /// <summary>
    /// The static Favourite, FavouriteAdd and FavouriteRemove methods work on the file alone and
    /// need no instance, so other screens can check or change favourites without loading this one.
    /// </summary>
    internal class ScreenBrowserListFavourites : Screen
    {
		/// <summary>
		/// Full-height dark backdrop behind the menu. ReloadContent sets its height to the screen
		/// height, since it is built here with a height of zero.
		/// </summary>
		private Box boxMain;

        private Menu menuMain;
        private MenuStandardItem itemRefresh;
        private MenuStandardItem itemAdd;
        private MenuLabelItem itemIndicator;
        /// <summary>
        /// Holds the same MenuServerItem objects that are also in menuMain. Additions and clears
        /// happen under its lock, and threads other than the game thread read it only through
        /// ServerItems.
        /// </summary>
        private List<MenuServerItem> itemServers = new List<MenuServerItem>();

        private BackgroundWorker serverWorker;
        private BackgroundWorker pingWorker;
        /// <summary>
        /// Ping timer in Globals.Delta units. It is -1 while a refresh is underway, so no pings
        /// run, and 0.5 once discovery requests are sent. Update counts it down to exactly 0, the
        /// ping worker pings every server at 0, and then it sets the timer to 10.
        /// </summary>
        private float lastPingTime = -1f;

        private NetPeerConfiguration config;
        private NetClient client;

        /// <summary>
        /// Handed to every MenuServerItem in ServerCreate. It must be assigned in LoadContent
        /// before LoadFavourites creates any item.
        /// </summary>
        public Action<MenuServerItem> ServerOpened;

        /// <summary>
        /// Refresh timer. It is -1 during a fetch, which makes UpdateIndicator show the refreshing
        /// text, and 1 after the requests go out. Update counts it down only while the server
        /// worker is idle, and the Refresh item is enabled again once it reaches 0.
        /// </summary>
        private float lastRefreshTime = 0f;

        #region Standard Functions
        public override void LoadContent()
        {
            CanFocus = true;

            // Background Box
            boxMain = new Box(Globals.TextureBlank, 0f, 0f, 800f, 0f, Color.Black * 0.8f);

            // Create menu
            menuMain = new Menu(Manager, "Browse Favourites") { cancelKey = Manager.Configuration.KEY_OPTION_CANCEL };
            // The same Back item serves as the menu's cancel target and is also added among the
            // visible items below.
            menuMain.cancelItem = new MenuStandardItem("Back", delegate { Group.CloseLast(true); }) { tip = "Goes back to the previous screen." };

            // Handy actions
            ServerOpened = new Action<MenuServerItem>(delegate(MenuServerItem obj)
                                                {
                                                    // Opens the detail screen for the chosen server's
                                                    // endpoint on top of this one, passing this screen
                                                    // as its parent.
                                                    Group.Open(new ScreenBrowserDetail(this, obj.endPoint, true), false, true);
                                                });

            // The Refresh item does not re-read the file. It sends discovery again to the servers
            // already listed, and FetchServerList disables it until the countdown in Update
            // finishes.
            menuMain.AddItems(itemRefresh = new MenuStandardItem("Refresh", delegate
                                                                            {
                                                                                FetchServerList();
                                                                            }) { tip = "Tries to refresh the server list." },
                              itemAdd = new MenuStandardItem("Add server", delegate
                                                                           {
                                                                               var promptScreen = new ScreenPrompt("Add server to favourites", "Please enter a server address");
                                                                               Group.Open(promptScreen, false, true);

                                                                               promptScreen.Tooltip("Format = ServerIP[:Port]\nExample: play.example\n         server.example:27100\n         203.0.113.200:27110",
                                                                                                    "You must type a server address before adding one.\nExample: play.example\n         server.example:27100\n         203.0.113.200:27110");
                                                                               promptScreen.Cancel = delegate
                                                                                                     {
                                                                                                         Group.CloseLast(true);
                                                                                                     };
                                                                               promptScreen.Confirm = delegate(string result)
                                                                                                      {

                                                                                                          try
                                                                                                          {
                                                                                                              var ip = "127.0.0.1";
                                                                                                              var port = 27100;

                                                                                                              var data = result.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                                                                                                              // Empty or separator-only input returns here,
                                                                                                              // leaving the prompt open with no new message.
                                                                                                              if (data.Length < 1)
                                                                                                              {
                                                                                                                  return;
                                                                                                              }

                                                                                                              if (data.Length >= 1)
                                                                                                              {
                                                                                                                  ip = data[0];
                                                                                                              }

                                                                                                              if (data.Length > 1)
                                                                                                              {
                                                                                                                  if (!int.TryParse(data[1], out port))
                                                                                                                  {
                                                                                                                      port = 27100;
                                                                                                                  }
                                                                                                                  // Keeps the port within the 0–65535 range that
                                                                                                                  // IPEndPoint accepts, so "host:70000" becomes 65535.
                                                                                                                  port = (int)MathHelper.Clamp(port, 0f, 65535f);
                                                                                                              }

                                                                                                              // NetUtility.Resolve turns a host name into an
                                                                                                              // address, and FavouriteAdd writes that address, so
                                                                                                              // the file stores the resolved IP rather than the
                                                                                                              // typed name. A name that cannot be resolved throws
                                                                                                              // and lands in the catch below.
                                                                                                              FavouriteAdd(NetUtility.Resolve(ip, port));
                                                                                                          }
                                                                                                          catch
                                                                                                          {
                                                                                                              // On failure the prompt stays open and only its
                                                                                                              // tooltip changes, so the player can correct the
                                                                                                              // address.
                                                                                                              promptScreen.Tooltip("That is not a valid server.", "");
                                                                                                              return;
                                                                                                          }

                                                                                                          // The prompt is closed before the list is rebuilt,
                                                                                                          // and LoadFavourites re-reads the whole file, which
                                                                                                          // picks up the new entry and starts a new discovery
                                                                                                          // pass.
                                                                                                          Group.CloseLast(true);
                                                                                                          LoadFavourites();
                                                                                                      };
                                                                           }) { tip = "Adds a server to the list."},
                              menuMain.cancelItem,
                              itemIndicator = new MenuLabelItem(" "));

            
            // ReloadContent runs here before pingWorker exists, so its null check skips starting
            // the worker. The worker is started further down instead.
            base.LoadContent();

			ReloadContent();

            // Create Networking Shit
            config = new NetPeerConfiguration("Telrerex_v" + Constants.Version);

            // Only DiscoveryResponse is switched on among these types, because the screen only
            // queries servers and never connects to them.
            config.SetMessageTypeEnabled(NetIncomingMessageType.Data, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.Receipt, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.DiscoveryRequest, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.DiscoveryResponse, true);
            config.SetMessageTypeEnabled(NetIncomingMessageType.WarningMessage, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.ErrorMessage, false);
            config.SetMessageTypeEnabled(NetIncomingMessageType.UnconnectedData, false);

            client = new NetClient(config);
            // Lidgren calls GotMessage through this callback when messages arrive. It can run
            // outside the game's Update, which is why shared state is copied or locked.
            client.RegisterReceivedCallback(new SendOrPostCallback(GotMessage));
            client.Start();

            serverWorker = new BackgroundWorker();
            serverWorker.DoWork += ServerWorkerExecute;
            serverWorker.WorkerSupportsCancellation = true;
            
            pingWorker = new BackgroundWorker();
            pingWorker.DoWork += PingWorkerExecute;
            pingWorker.WorkerSupportsCancellation = true;

            // The ping worker loops for as long as the screen is updating and does nothing until
            // lastPingTime reaches 0.
            pingWorker.RunWorkerAsync();

            // Load favourites
            LoadFavourites();
        }
        /// <summary>
        /// Also restarts the ping worker if its loop has ended, for example after Updating went
        /// false. The IsBusy check avoids starting a worker that is already running, which
        /// BackgroundWorker does not allow.
        /// </summary>
        public override void ReloadContent()
        {
            boxMain.Height = Manager.Configuration.screenHeight;
            menuMain.Refresh();

            if (pingWorker != null && !pingWorker.IsBusy)
            {
                pingWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// The client is shut down and nulled before the workers are told to stop. Cancellation is
        /// only requested here and not waited for, so a worker can still be finishing its current
        /// step afterwards.
        /// </summary>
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
            // The countdown waits until the server worker is idle, and the worker's final step
            // sets the value to 1. For example, if Delta is 0.25, four updates after the worker
            // finishes bring it to 0 and re-enable Refresh.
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
                // Clamped to exactly 0 because the ping worker compares lastPingTime with 0 and
                // would never fire on a slightly negative value.
                lastPingTime = Math.Max(0f, lastPingTime - Globals.Delta);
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
        
        #region Favourites
        /// <summary>
        /// Rebuilds the server items from the file. Items from an earlier load are removed from the
        /// menu first, so repeated calls do not pile up entries. A line that appears twice in the
        /// file gives two items.
        /// </summary>
        public void LoadFavourites()
        {
            if (itemServers.Count > 0)
            {
                // Passes a copy, so the menu receives its own list rather than itemServers itself.
                menuMain.RemoveItems(new List<MenuItem>(itemServers));
                lock (itemServers)
                {
                    itemServers.Clear();
                }
            }
            

            if (File.Exists(Globals.Path + "favourites.cfg"))
            {
                var regex = new Regex(@"([A-Z0-9_.]*):([0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                using (var stream = new FileStream(Globals.Path + "favourites.cfg", FileMode.Open, FileAccess.Read))
                using (var sr = new StreamReader(stream))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        var match = regex.Match(line);
                        if (match.Success)
                        {
                            var ip = match.Groups[1].Value.ToLower().Trim();
                            var port = int.Parse(match.Groups[2].Value.Trim(), Constants.NumberCulture);
                            try
                            {
                                // Any address or name that fails to resolve is only logged, and
                                // the remaining lines still load.
                                var endPoint = NetUtility.Resolve(ip, port);
                                var item = ServerCreate(endPoint);
                                lock (itemServers)
                                {
                                    itemServers.Add(item);
                                }
                                menuMain.AddItems(item);
                            }
                            catch
                            {
                                Manager.Console.Write(String.Format("The server {0}:{1} couldn't be added.", ip, port), ManagerConsole.COLOR_WARN);
                            }
                        }
                    }
                }
            }

            // Starts discovery for the freshly loaded items, so every load is followed by a
            // refresh.
            FetchServerList();
        }
        /// <summary>
        /// Reports whether any entry in the file resolves to the same endpoint. The comparison uses
        /// the "address:port" strings, so a stored host name matches when it resolves to the given
        /// address.
        /// </summary>
        public static bool Favourite(IPEndPoint endPoint)
        {
            if (!File.Exists(Globals.Path + "favourites.cfg"))
            {
                return false;
            }

            var regex = new Regex(@"([A-Z0-9_.]*):([0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            using (var stream = new FileStream(Globals.Path + "favourites.cfg", FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(stream))
            {
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    var match = regex.Match(line);
                    if (match.Success)
                    {
                        var ip = match.Groups[1].Value.ToLower().Trim();
                        var port = int.Parse(match.Groups[2].Value.Trim(), Constants.NumberCulture);
                        if (NetUtility.Resolve(ip, port).ToString() == endPoint.ToString())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The entry is written with a leading newline, so it lands on its own line even when the
        /// file does not end in one. AppendAllText creates the file if it is missing. The method
        /// returns true in every case.
        /// </summary>
        public static bool FavouriteAdd(IPEndPoint endPoint)
        {
            File.AppendAllText(Globals.Path + "favourites.cfg", String.Format("\n{0}:{1}", endPoint.Address, endPoint.Port));
            return true;
        }
        /// <summary>
        /// Rewrites the file without any entry that resolves to the given endpoint, so duplicates
        /// of it all go. Entries that fail to resolve are dropped as well, and the rest are written
        /// back as resolved addresses. A missing file counts as success.
        /// </summary>
        public static bool FavouriteRemove(IPEndPoint endPoint)
        {
            if (!File.Exists(Globals.Path + "favourites.cfg"))
            {
                return true;
            }

            List<IPEndPoint> endPoints = new List<IPEndPoint>();

            var regex = new Regex(@"([A-Z0-9_.]*):([0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            using (var stream = new FileStream(Globals.Path + "favourites.cfg", FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(stream))
            {
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    var match = regex.Match(line);
                    if (match.Success)
                    {
                        var ip = match.Groups[1].Value.ToLower().Trim();
                        var port = int.Parse(match.Groups[2].Value.Trim(), Constants.NumberCulture);
                        try
                        {
                            var newEndPoint = NetUtility.Resolve(ip, port);
                            if (newEndPoint.ToString() != endPoint.ToString())
                            {
                                endPoints.Add(newEndPoint);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Truncates the file first, because FileMode.OpenOrCreate with a writer does not. A
            // shorter new content would otherwise leave the old file's tail behind it.
            File.WriteAllText(Globals.Path + "favourites.cfg", "");
            using(var stream = new FileStream(Globals.Path + "favourites.cfg", FileMode.OpenOrCreate, FileAccess.Write))
            using (var sw = new StreamWriter(stream))
            {
                foreach (var favEndPoint in endPoints)
                {
                    sw.WriteLine(String.Format("{0}:{1}", favEndPoint.Address, favEndPoint.Port));
                }
            }

            return true;
        }
        #endregion
        
        #region Server Workers
        /// <summary>
        /// Called from the game thread, the server worker and the network callback. It reads only
        /// the timer and the list count.
        /// </summary>
        private void UpdateIndicator()
        {
            if (lastRefreshTime < 0)
            {
                itemIndicator.Label = "Refreshing server list...";
            }
            else
            {
                // For example, a count of 1 gives "1 server", and a count of 0 or 3 gives "0
                // servers" or "3 servers".
                itemIndicator.Label = String.Format("{0} server{1}", itemServers.Count, itemServers.Count != 1 ? "s" : "");
            }
        }

        // A copy of the server list that the workers and the network callback go through while the game thread changes it
        private MenuServerItem[] ServerItems()
        {
            lock (itemServers)
            {
                // ToArray runs inside the lock, so the copy never sees a half-done Add or Clear.
                // Callers can then loop over it while the game thread changes the list.
                return itemServers.ToArray();
            }
        }

        /// <summary>
        /// Any running pass is cancelled and waited out, because RunWorkerAsync throws if the
        /// worker is still busy. Both timers are then set to -1, which pauses pings and the Refresh
        /// countdown and makes the indicator show the refreshing text.
        /// </summary>
        private void FetchServerList()
        {
            if (serverWorker.IsBusy)
            {
                serverWorker.CancelAsync();
            }
            SpinWait.SpinUntil(() => !serverWorker.IsBusy);

            itemRefresh.enabled = false;
            lastRefreshTime = -1f;
            lastPingTime = -1f;

            UpdateIndicator();

            serverWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Only sends one discovery request per listed endpoint and does not wait for answers,
        /// which arrive later in GotMessage. A cancelled pass returns before setting the timers,
        /// leaving them at the -1 set by FetchServerList.
        /// </summary>
        private void ServerWorkerExecute(object sender, DoWorkEventArgs e)
        {
            try
            {
                foreach (var item in ServerItems())
                {
                    if (serverWorker.CancellationPending)
                    {
                        return;
                    }

                    client.DiscoverKnownPeer(item.endPoint);
                }

                // Setting these values ends the fetch state. Update then re-enables Refresh after
                // one time unit and lets the ping worker run half a unit later, giving replies a
                // moment to arrive.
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
            // Spins without sleeping while lastPingTime is above 0, and leaves once cancellation
            // is requested or the screen stops updating.
            while (!pingWorker.CancellationPending && Updating)
            {
                if (lastPingTime == 0)
                {
                    foreach (var item in ServerItems())
                    {
                        if (pingWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        try
                        {
                            // A ping of -2 marks the item as being pinged, and -1 marks a failed
                            // or timed-out ping. Any other value is the round-trip time in
                            // milliseconds, with a 500 ms limit per server, so the pass takes up
                            // to half a second per unreachable server.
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
                    // The next ping pass comes 10 units later, after Update has counted the timer
                    // back down to 0.
                    lastPingTime = 10;
                    Manager.Console.Write(String.Format("Pinged {0} servers", itemServers.Count), ManagerConsole.COLOR_DEBUG);
                }
            }
        }
        #endregion

        #region Networking Shit
        private void GotMessage(object peer)
        {
            // The parameter is the client that raised the callback, and this local hides the field
            // of the same name.
            var client = (NetClient)peer;
            var msg = client.ReadMessage();
            switch (msg.MessageType)
            {
                case NetIncomingMessageType.DiscoveryResponse:
                    
                    // Replies are matched to items by their sender endpoint, and ServerRefresh
                    // ignores replies from endpoints that are not in the list.
                    ServerRefresh(msg.SenderEndPoint, msg);
                    UpdateIndicator();
                    break;

                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.ErrorMessage:
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                    Manager.Console.Write(msg.ReadString(), ManagerConsole.COLOR_DEBUG);
                    break;

            }
            // Returns the message to Lidgren's pool once it has been read, whatever its type.
            client.Recycle(msg);
        }
        #endregion

        #region Server Panel Functions
        /// <summary>
        /// Builds an item before any reply arrives. Its title shows "address:port", its mission
        /// shows "n/a", both player counts are -1, it is unlocked, and its ping is -2, until
        /// ServerRefresh or the ping worker fill in real values.
        /// </summary>
        private MenuServerItem ServerCreate(IPEndPoint endPoint)
        {
            var item = new MenuServerItem(this.Manager.textureIconsMenu, ServerOpened);
            item.UpdateWidth(menuMain.ItemWidth);
            item.endPoint = endPoint;
            item.ChangeServerInfo(endPoint.Address.ToString(),
                                  endPoint.Port,
                                  string.Format("{0}:{1}", endPoint.Address, endPoint.Port),
                                  "n/a", -1, -1, false, -2);

            return item;
        }

        private MenuServerItem ServerRefresh(IPEndPoint endPoint, NetIncomingMessage incoming)
        {
            foreach (var item in ServerItems())
            {
                
                // Both strings already include the port, so the second check only repeats it.
                if (item.endPoint.ToString() == endPoint.ToString() &&
                    item.endPoint.Port == endPoint.Port)
                {
                    try
                    {
                        // The reply begins with a 16-bit value that is read and discarded so that
                        // the fields after it line up. The arguments are read in the order the
                        // server writes them.
                        incoming.ReadInt16();
                        item.ChangeServerInfo(endPoint.Address.ToString(),      // IP
                                              endPoint.Port,                    // Port 
                                              incoming.ReadString(),            // Title 
                                              incoming.ReadString(),            // Current Mission
                                              incoming.ReadInt32(),             // Max Players
                                              incoming.ReadInt32(),             // Current Players
                                              incoming.ReadBoolean(),           // Lock
                                              item.Ping);                       // Ping
                    }
                    catch (Exception)
                    {
                        // A reply that ends early throws while the arguments are still being read,
                        // before ChangeServerInfo runs, so the item keeps its earlier details.
                        return null;
                    }

                    return item;
                }
            }
            return null;
        }
        #endregion
    }
}
