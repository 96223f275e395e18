/*
 * Runs the server browser screens against a Host in the same process and polls until the network
 * replies show up in the screens' private state. The constructor copies the shipped server data
 * into a fresh temp root and picks the highest free UDP port in the scanned range. It rewrites
 * server.cfg's port, name and password, then loads a map on the Host. Next it builds a Manager
 * whose constructor never runs and sets its Configuration, Input and Console through reflection.
 * Each test opens screens with Open, reads their fields through Field and Row, and waits with
 * Pump. Dispose exits the Host, unloads each opened screen and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine.Interface;
using Telrerex.Engine.Server;
using Telrerex.Game;
using Telrerex.Game.Core;
using Telrerex.Game.Screens;
using Xunit;

namespace Telrerex.Tests
{
    [CollectionDefinition("Browser", DisableParallelization = true)]
    public class BrowserCollection { }

    /// <summary>
    /// The browser screens, loaded on a Manager that was never started (no window: its Configuration, a bare Input and a console that
    /// only keeps its lines, glyphless fonts; each Update passes a second), against a real password-protected Host on loopback. The LAN
    /// screen scans ports 27100-27199, so the Host takes a free one of those and the tests run alone (NetworkTests listens there too).
    /// </summary>
    [Collection("Browser")]
    public class BrowserTests : IDisposable
    {
        /// <summary>
        /// Relative to the test binaries' folder. The tree is copied rather than used in place, so
        /// the server.cfg edits below only touch the temp copy.
        /// </summary>
        static readonly string ShippedData = Path.Combine(AppContext.BaseDirectory, "../../../../../Telrerex.Server/data");

        Manager manager;
        List<Screen> screens = new List<Screen>();
        Host host;
        IPEndPoint server;
        /// <summary>
        /// The root ends with a separator so the plain string concatenations below form paths.
        /// xUnit builds a new instance per test, so each test gets its own folder.
        /// </summary>
        string root = Directory.CreateTempSubdirectory("telrerex-browser-").FullName + Path.DirectorySeparatorChar;

        public BrowserTests()
        {
            Directory.CreateDirectory(root + "client");
            // Folders are made before the files are copied, because File.Copy does not create a
            // missing target folder.
            foreach (string folder in Directory.GetDirectories(ShippedData, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(root + "server/" + Path.GetRelativePath(ShippedData, folder));
            foreach (string file in Directory.GetFiles(ShippedData, "*", SearchOption.AllDirectories))
                File.Copy(file, root + "server/" + Path.GetRelativePath(ShippedData, file));

            // Tries 27199 downward. Binding a UdpClient throws SocketException on a port in use,
            // and disposing it at once frees the port for the Host. If all 100 are taken, First
            // throws.
            int port = Enumerable.Range(27100, 100).Reverse().First(p =>
            {
                try { using (new UdpClient(new IPEndPoint(IPAddress.Any, p))) return true; }
                catch (SocketException) { return false; }
            });
            server = new IPEndPoint(IPAddress.Loopback, port);
            string cfg = root + "server/server.cfg";
            // Each pattern replaces only text it matches, for example "server_port = 27105"
            // becomes the chosen port. The password pattern also matches an empty value after "=".
            string text = Regex.Replace(File.ReadAllText(cfg), @"server_port = \d+", "server_port = " + port);
            text = Regex.Replace(text, @"server_name = .*", "server_name = Browser Test");
            File.WriteAllText(cfg, Regex.Replace(text, @"server_pass =.*", "server_pass = secret"));
            host = new Host(root + "server/");
            // The map name here is what both the LAN row and the detail screen are later expected
            // to report.
            Assert.True(host.LoadMatch("dm_tiny", true));

            // One space glyph with empty rectangles and no texture, set as the default character,
            // so any text maps to that glyph.
            SpriteFont glyphless = new SpriteFont(null, new List<Rectangle> { Rectangle.Empty }, new List<Rectangle> { Rectangle.Empty }, new List<char> { ' ' }, 0, 0, new List<Vector3> { Vector3.Zero }, ' ');
            Program.fontTitle = Program.fontSubtitle = Program.fontChat = Program.fontConsolas = glyphless;
            Globals.Delta = 1f;
            // The favourites tests write favourites.cfg under this folder.
            Globals.Path = root + "client/";
            // NetPeerConfiguration reads this variable when it is constructed. Setting it before
            // any screen opens sends discovery requests to loopback, where the Host listens.
            Environment.SetEnvironmentVariable("LIDGREN_BROADCAST_ADDRESS", "127.0.0.1");
            // Skips Manager's constructor, so no window or device is made. SuppressFinalize keeps
            // any finalizer from running on this half-built object.
            manager = (Manager)RuntimeHelpers.GetUninitializedObject(typeof(Manager));
            GC.SuppressFinalize(manager);
            typeof(Manager).GetProperty("Configuration").SetValue(manager, new ManagerConfig(root + "client/config.cfg"));
            typeof(Manager).GetProperty("Input").SetValue(manager, RuntimeHelpers.GetUninitializedObject(typeof(Telrerex.Engine.Components.Input)));
            // Only these two console fields get values; every other field keeps its default.
            ManagerConsole console = (ManagerConsole)RuntimeHelpers.GetUninitializedObject(typeof(ManagerConsole));
            typeof(ManagerConsole).GetField("labelsOutput", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(console, new List<Label>());
            typeof(ManagerConsole).GetField("boxOutput", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(console, new Box(null, 0, 0, 800, 0, Color.Black));
            typeof(Manager).GetProperty("Console").SetValue(manager, console);
        }

        public void Dispose()
        {
            // The Host is stopped first and the folder it was loaded from is deleted last.
            host.Exit();
            foreach (Screen screen in screens)
                screen.UnloadContent();
            Directory.Delete(root, true);
        }

        T Open<T>(T screen) where T : Screen
        {
            // Clears the test runner's synchronization context, so anything LoadContent captures
            // from SynchronizationContext.Current is null.
            SynchronizationContext.SetSynchronizationContext(null);
            screen.Manager = manager;
            // Recorded before LoadContent, so Dispose unloads the screen even if a later step
            // fails.
            screens.Add(screen);
            screen.LoadContent();
            return screen;
        }

        static T Field<T>(object owner, string name)
        {
            // Looks on the screen's own type. Private fields declared in a base class are not
            // found this way, and a missing name ends in a NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        MenuServerItem Row(Screen screen, IPEndPoint endPoint)
        {
            // Searches a copy of itemServers and skips null entries. IPEndPoint.Equals compares
            // address and port. It returns null when no row matches.
            return Field<List<MenuServerItem>>(screen, "itemServers").ToArray().FirstOrDefault(item => item != null && item.endPoint.Equals(endPoint));
        }

        void Pump(Func<bool> done)
        {
            // The condition is checked before each Host update, so one already true returns at
            // once. Otherwise the test fails after ten seconds.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                host.Update();
                Thread.Sleep(2);
            }
        }

        [Fact]
        public void LanDiscoveryAndTheDetailsReadTheServersNameMapSlotsPasswordAndPing()
        {
            ScreenBrowserListLan lan = Open(new ScreenBrowserListLan());
            // The condition calls lan.Update itself, so the screen and the Host take turns until
            // the row appears.
            Pump(() => { lan.Update(null); return Row(lan, server) != null; });
            MenuServerItem row = Row(lan, server);
            Assert.Equal("Browser Test", row.Name);
            Assert.Equal("dm_tiny", row.Map);
            // No players have joined. Password is true because the constructor set server_pass.
            Assert.Equal(0, row.Slots);
            Assert.True(row.Password);

            ScreenBrowserDetail detail = Open(new ScreenBrowserDetail(lan, server));
            MenuLabelItem status = Field<MenuLabelItem>(detail, "itemStatus");
            Pump(() => status.Label != "Fetching info...");
            Assert.Equal("Server online.", status.Label);
            Assert.Equal("Browser Test", Field<Label>(detail, "labelName").Text);
            Assert.Equal("dm_tiny", Field<Label>(detail, "labelMap").Text);
            Assert.Equal("0/16", Field<Label>(detail, "labelSlots").Text);
            Assert.Equal("Region: World", Field<Label>(detail, "labelRegion").Text);
            Assert.True(Field<bool>(detail, "hasPassword"));
            Assert.True(Field<MenuStandardItem>(detail, "itemConnect").enabled);

            // The ping worker measures; the screen shows it in its next Update, not while the game may be drawing it.
            detail.Update(null);
            // Waits until lastPingTime holds exactly PING_TIMEOUT, then checks the label once
            // before and once after one more Update.
            Pump(() => Field<float>(detail, "lastPingTime") == ScreenBrowserDetail.PING_TIMEOUT);
            Label ping = Field<Label>(detail, "labelPing");
            Assert.Equal("n/a", ping.Text);
            detail.Update(null);
            Assert.Matches(@"^\d+ ms$", ping.Text);
        }

        [Fact]
        public void LanServersRefreshedWhileTheyAreFoundAndPingedArePingedAgain()
        {
            ScreenBrowserListLan lan = Open(new ScreenBrowserListLan());
            Action refresh = Field<MenuStandardItem>(lan, "itemRefresh").select;
            // Twenty times, waits for the row and then presses Refresh at once. The last Pump
            // needs the row found after that to reach a Ping above -2.
            for (int i = 0; i < 20; i++)
            {
                Pump(() => { lan.Update(null); return Row(lan, server) != null; });
                refresh();
            }
            Pump(() => { lan.Update(null); return Row(lan, server)?.Ping > -2; });
        }

        [Fact]
        public void FavouritesAreListedWithTheirInfoAddedAndRemovedAndALineWithoutAPortIsSkipped()
        {
            IPEndPoint other = new IPEndPoint(IPAddress.Loopback, 27099);
            // The first line has no port, so Assert.Single shows only the Host's line became a
            // row.
            File.WriteAllText(Globals.Path + "favourites.cfg", "127.0.0.1:\n127.0.0.1:" + server.Port);

            ScreenBrowserListFavourites favourites = Open(new ScreenBrowserListFavourites());
            Assert.Single(Field<List<MenuServerItem>>(favourites, "itemServers"));
            Pump(() => Row(favourites, server).Name == "Browser Test");
            Assert.True(Row(favourites, server).Password);

            // Nothing in this test runs a server on 27099, and its row is asserted to keep the
            // address text as its name.
            Assert.False(ScreenBrowserListFavourites.Favourite(other));
            ScreenBrowserListFavourites.FavouriteAdd(other);
            // Ten reloads still leave exactly two rows.
            for (int i = 0; i < 10; i++)
                favourites.LoadFavourites();
            Assert.True(ScreenBrowserListFavourites.Favourite(other));
            Assert.Equal(2, Field<List<MenuServerItem>>(favourites, "itemServers").Count);
            Assert.Equal("127.0.0.1:27099", Row(favourites, other).Name);

            ScreenBrowserListFavourites.FavouriteRemove(other);
            Assert.False(ScreenBrowserListFavourites.Favourite(other));
            Assert.True(ScreenBrowserListFavourites.Favourite(server));
            // Removing rewrites the file, and the portless line is gone as well as the removed
            // entry.
            Assert.Equal(new[] { "127.0.0.1:" + server.Port }, File.ReadAllLines(Globals.Path + "favourites.cfg"));
        }

        [Fact]
        public void FavouritesReloadedDuringAPingRoundArePingedAgain()
        {
            IPEndPoint first = new IPEndPoint(IPAddress.Loopback, 27000);
            // Writes 101 lines, ports 27000 to 27099 and then the Host's port last.
            File.WriteAllLines(Globals.Path + "favourites.cfg", Enumerable.Range(first.Port, 100).Append(server.Port).Select(port => "127.0.0.1:" + port));

            ScreenBrowserListFavourites favourites = Open(new ScreenBrowserListFavourites());
            Pump(() => { favourites.Update(null); return Row(favourites, first).Ping > -2; });
            // Reloads once the first row has a ping. The server's row after the reload must still
            // reach a Ping above -2.
            favourites.LoadFavourites();
            Pump(() => { favourites.Update(null); return Row(favourites, server).Ping > -2; });
        }
    }
}
