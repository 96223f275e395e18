/*
 * Checks the game client from the outside: the test class drives a config round trip and, for
 * anything that needs a MonoGame window, starts this same test assembly as a child process through
 * `dotnet exec`. ClientShellProgram.Main is that child's entry point and picks a scripted run from
 * its first argument. Each run hooks a per-frame callback into a Manager subclass and injects
 * keyboard and text events through SDL_PushEvent. It reads private fields by reflection and prints
 * "what=value|value" lines. RunClient parses those lines back into a dictionary that the
 * assertions read, so a test only sees what the child printed before it ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Server;
using Telrerex.Engine.Variables;
using Telrerex.Game;
using Telrerex.Game.Core;
using Telrerex.Game.Screens;
using Xunit;

namespace Telrerex.Tests
{
    /// <summary>
    /// Tests in this collection never run in parallel with other tests, so only one scripted client
    /// and one window exist at a time.
    /// </summary>
    [CollectionDefinition("ClientShell", DisableParallelization = true)]
    public class ClientShellCollection { }

    [Collection("ClientShell")]
    public class ClientShellTests
    {
        /// <summary>
        /// Walks five levels up from the test binaries to the server project's data folder; the
        /// match test copies this folder before editing it.
        /// </summary>
        static readonly string ShippedData = Path.Combine(AppContext.BaseDirectory, "../../../../../Telrerex.Server/data");

        private static string NewDataFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "telrerex-client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            // The trailing separator lets callers append file names by plain concatenation, as the
            // tests and Globals.Path do.
            return path + Path.DirectorySeparatorChar;
        }

        [Fact]
        public void OptionsAndKeyBindingsAreSavedAndReadBackAtTheNextStart()
        {
            string file = NewDataFolder() + "config.cfg";

            // Each field below is set to a value whose read-back shows a rule: the name is padded,
            // the mousetrap and port values are not read back as written, and one key is bound
            // from an empty string.
            ManagerConfig config = new ManagerConfig(file);
            config.mpPlayerName = "  Tester ";
            config.mpCrosshairType = CrosshairType.Circle;
            config.mpCrosshairColor = CrosshairColor.DarkBlue;
            config.clientVolumeMusic = 40;
            config.screenMousetrap = 5;
            config.serverPort = 80;
            config.KEY_WALK_UP = config.GetKeyFromString("I");
            config.KEY_SPAWN = config.GetKeyFromString("P");
            // An empty key name is expected to come back as Keys.None, not as an error.
            config.KEY_MELEE = config.GetKeyFromString("");
            config.SetKeyBinds();
            config.Save(true);

            // A second instance on the same file stands for the next start of the game: it reads
            // what Save wrote.
            ManagerConfig restarted = new ManagerConfig(file);
            Assert.Equal("Tester", restarted.mpPlayerName);
            Assert.Equal(CrosshairType.Circle, restarted.mpCrosshairType);
            Assert.Equal(CrosshairColor.DarkBlue, restarted.mpCrosshairColor);
            Assert.Equal(40, restarted.clientVolumeMusic);
            // The values 5 and 80 are not kept: the test expects 2 and 1000 after the restart.
            Assert.Equal(2, restarted.screenMousetrap);
            Assert.Equal(1000, restarted.serverPort);
            Assert.Equal(Keys.I, restarted.KEY_WALK_UP);
            Assert.Equal(Keys.P, restarted.KEY_SPAWN);
            Assert.Equal(Keys.None, restarted.KEY_MELEE);
            // KEY_CONSOLE was never set, so F1 is the default that survives the save.
            Assert.Equal(Keys.F1, restarted.KEY_CONSOLE);
        }

        /// <summary>
        /// A process holds one MonoGame game at most (a second one, or one made after a disposed one, fails), and other
        /// tests keep a window open: the client runs in a child process of this assembly (see ClientShellProgram), which
        /// prints "what=seen|seen" lines.
        /// </summary>
        private static Dictionary<string, string[]> RunClient(string command, string path)
        {
            // `dotnet exec` on this test assembly runs ClientShellProgram.Main with the command
            // and the data folder as its two arguments.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { "exec", typeof(ClientShellTests).Assembly.Location, command, path })
                start.ArgumentList.Add(arg);
            Dictionary<string, string[]> seen = new Dictionary<string, string[]>();
            using (Process child = Process.Start(start))
            {
                string line;
                // Standard output is read to its end before WaitForExit, so the child cannot stall
                // on a full pipe. Only lines with '=' count: the key ends at the first '=', the
                // rest is split on '|', and a repeated key keeps its last value.
                while ((line = child.StandardOutput.ReadLine()) != null)
                    if (line.Contains('='))
                        seen[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1).Split('|');
                child.WaitForExit();
            }
            return seen;
        }

        /// <summary>
        /// The child prints what its input saw frame by frame, whether the console's last render was freed when the open
        /// console drew anew, and what the console wrote for each command.
        /// </summary>
        [Fact]
        public void ClientCountsKeysOnReleaseHandsTypedTextOutOnceRunsConsoleCommandsAndFreesTheConsolesOldRender()
        {
            Dictionary<string, string[]> seen = RunClient(ClientShellProgram.Command, NewDataFolder());

            // Frame by frame: the key is down but not yet pressed while held, and the typed "a"
            // appears once. After the release it counts as pressed, while "any" is false again.
            // Text pushed at frame 2 is gone by frame 4. Backspace shows as "\b", but escape adds
            // nothing.
            Assert.Equal(new[]
            {
                "down True pressed False typed a any True",
                "again ",
                "down False pressed True prev True any False",
                "pressed False typed ",
                "typed <bs>c",
            }, seen["input"]);

            Assert.Equal(new[] { "Description: Shows the game version.", "Syntax: version" }, seen["help version"]);
            Assert.Equal(new[] { "No such command exists." }, seen["help nothing"]);
            Assert.Equal(new[] { string.Format("Version {0} Build {1}", Constants.Version, Constants.Build) }, seen["VERSION"]);
            Assert.Equal(new[] { "\"bogus\" is not a valid command." }, seen["bogus arguments"]);
            Assert.Equal(new[] { "fps is now True" }, seen["fps"]);
            Assert.Contains("console.history.clear", seen["list"]);
            Assert.Contains("quit", seen["list"]);
            Assert.DoesNotContain("tracescr", seen["list"]);
            // The last command run was "clear", which leaves a single empty label.
            Assert.Equal(new[] { "" }, seen["after clear"]);
            Assert.Equal(new[] { "visible True", "redrawn True", "old freed True" }, seen["console render"]);
            // "quit" runs at frame 10, so the Exiting handler should see frame 10 or, at most, one
            // more update.
            Assert.InRange(int.Parse(seen["exited after frame"][0]), 10, 11);
        }

        [Fact]
        public void AMenuShowsACurrentItemTallerThanItsHeightAndAnOptionItemStartsOnItsFirstOption()
        {
            // The menus run prints one line per check and then exits on its first frame.
            Dictionary<string, string[]> seen = RunClient(ClientShellProgram.MenusCommand, NewDataFolder());

            Assert.Equal(new[] { "visible True" }, seen["tall item"]);
            Assert.Equal(new[] { "Hold" }, seen["option item"]);
        }

        /// <summary>
        /// A client joins a local host started from its console (Deathmatch on a server whose primary weapons are all disabled,
        /// no killcam): it spawns with the spawn key, dies, presses the spawn key again during the respawn countdown, opens the
        /// primary weapon screen and has every screen reloaded while it is open.
        /// </summary>
        [Fact]
        public void TheSpawnKeyWaitsForTheCountdownAndThePrimaryWeaponScreenOpensAndReloadsWithNoPrimaryWeapon()
        {
            string path = NewDataFolder();
            // The test works on a copy of the shipped data, so rewriting server.cfg and
            // weapons.cfg leaves the originals alone.
            foreach (string file in Directory.GetFiles(ShippedData, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(ShippedData, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path + relative));
                File.Copy(file, path + relative);
            }
            int port;
            // Binding port 0 on loopback lets the OS pick a free UDP port. The probe is then
            // closed, so the hosted server can take that port.
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            string cfg = Regex.Replace(File.ReadAllText(path + "server.cfg"), @"server_port = \d+", "server_port = " + port);
            File.WriteAllText(path + "server.cfg", cfg.Replace("killcam = True", "killcam = False"));
            // Every Weapon preset is a public static property. Each primary weapon gets an
            // "<id>_enabled = false" line, so the server has no primary weapon to offer.
            File.AppendAllLines(path + "weapons.cfg", typeof(Weapon).GetProperties(BindingFlags.Public | BindingFlags.Static).Select(preset => (Weapon)preset.GetValue(null))
                .Where(weapon => weapon.slot == WeaponSlot.Primary).Select(weapon => weapon.id + "_enabled = false"));

            Dictionary<string, string[]> seen = RunClient(ClientShellProgram.MatchCommand, path);
            // The child has exited at this point, so the copied folder can go before the
            // assertions run.
            Directory.Delete(path, true);

            Assert.Equal(new[] { "serverName is now: Bob's Server" }, seen["host.config serverName Bob's Server"]);
            // "False" means the spawn key pressed during the countdown sent no spawn request.
            Assert.Equal(new[] { "False" }, seen["spawn request sent during the countdown"]);
            // With no primary weapons enabled, the screen is expected to hold only its Back item,
            // and it should look the same after the reload.
            Assert.Equal(new[] { "Change Primary Weapon", "items Back" }, seen["primary weapon screen"]);
            Assert.Equal(new[] { "Change Primary Weapon", "items Back" }, seen["reloaded"]);
        }

        [Fact]
        public void FloatingScoresRemoveTheIndicesTheirMultiAddReturned()
        {
            FloatingScores scores = new FloatingScores();
            FloatingScore kept = new FloatingScore { score = "kept" };
            // The multi-add returns the indices of the three scores it inserted. Removing those
            // indices must leave only the score added afterwards.
            int[] added = scores.Add(new FloatingScore(), new FloatingScore(), new FloatingScore());
            scores.Add(kept);

            scores.Remove(added);

            Assert.Equal(new[] { kept }, scores.Cast<FloatingScore>());
        }
    }

    /// <summary>
    /// The entry point of this assembly: with ClientShellProgram.Command and a data folder it runs a client whose frames
    /// send keys and text through SDL and console commands, and prints what was seen.
    /// </summary>
    public static class ClientShellProgram
    {
        public const string Command = "client-shell";
        public const string MenusCommand = "client-menus";
        public const string MatchCommand = "client-match";

        /// <summary>
        /// Calls Frame once per update after the base update, numbered from 0. It exits once more
        /// than Frames updates have run, so a script that stalls still ends: after 61 updates by
        /// default.
        /// </summary>
        internal class ScriptedManager : Manager
        {
            public Action<int> Frame;
            public int Frames = 60;
            private int frame;

            protected override void Update(GameTime gameTime)
            {
                base.Update(gameTime);
                Frame(frame++);
                if (frame > Frames) Exit();
            }
        }

        public static int Main(string[] args)
        {
            // Unknown or incomplete arguments give exit code 1. The host command is forwarded to
            // HostCommandProgram, which lives in the same assembly.
            if (args.Length == 2 && args[0] == HostCommandProgram.Command)
                return HostCommandProgram.Run(args[1]);
            if (args.Length == 2 && args[0] == MenusCommand)
                return RunMenus(args[1]);
            if (args.Length == 2 && args[0] == MatchCommand)
                return RunMatch(args[1]);
            if (args.Length < 2 || args[0] != Command)
                return 1;

            // The client's path comes from the same "-path" argument form as a real command line,
            // so all its files go to the given folder.
            Program.args = new CommandArguments(new[] { "-path", args[1] });
            Globals.Path = Constants.CurrentPath(Program.args);
            List<string> input = new List<string>();
            Dictionary<string, string[]> console = new Dictionary<string, string[]>();
            int lastFrame = 0, exitedAfter = 0;
            // The console's private "previousRender" texture is read by reflection. It shows
            // whether a redraw replaced and disposed the earlier texture.
            FieldInfo consoleRender = typeof(ManagerConsole).GetField("previousRender", BindingFlags.NonPublic | BindingFlags.Instance);
            Texture2D firstRender = null;

            using (ScriptedManager manager = new ScriptedManager())
            {
                manager.Frame = frame =>
                {
                    lastFrame = frame;
                    Input keys = manager.Input;
                    switch (frame)
                    {
                        case 0:
                            // Events are queued on one frame and checked on the next, once the
                            // game's input has processed them.
                            PushKey(true, 'a');
                            PushText("a");
                            break;
                        case 1:
                            input.Add(string.Format("down {0} pressed {1} typed {2} any {3}", keys.KeyDown(Keys.A), keys.KeyPressed(Keys.A), keys.TypedText, keys.KeyWasPressed));
                            input.Add("again " + keys.TypedText);
                            PushKey(false, 'a');
                            break;
                        case 2:
                            input.Add(string.Format("down {0} pressed {1} prev {2} any {3}", keys.KeyDown(Keys.A), keys.KeyPressed(Keys.B, Keys.A), keys.KeyboardStatePrev.IsKeyDown(Keys.A), keys.KeyWasPressed));
                            PushText("b");
                            break;
                        case 4:
                            // "b" was pushed at frame 2 and no frame read it at frame 3, so an
                            // empty TypedText here shows typed text lives for one frame only.
                            input.Add(string.Format("pressed {0} typed {1}", keys.KeyPressed(Keys.A), keys.TypedText));
                            // Backspace (8) and escape (27) go in with the text "c". Frame 5
                            // expects only the backspace, shown as "\b", before "c".
                            PushKey(true, 8);
                            PushKey(true, 27);
                            PushText("c");
                            break;
                        case 5:
                            input.Add("typed " + keys.TypedText.Replace("\b", "<bs>"));
                            break;
                        case 6:
                            // F1 is the default console key: a press on frame 6 and a release on
                            // frame 7 open the console before frame 9 reads its render.
                            PushKey(true, SDLK_F1);
                            break;
                        case 7:
                            PushKey(false, SDLK_F1);
                            break;
                        case 9:
                            firstRender = (Texture2D)consoleRender.GetValue(manager.Console);
                            manager.Console.RunCommand("version");
                            break;
                        case 10:
                            // The console must still be visible. Its render field must hold a new
                            // texture, and the one taken at frame 9 must be disposed.
                            console["console render"] = new[] { "visible " + manager.ConsoleIsVisible, "redrawn " + (consoleRender.GetValue(manager.Console) != firstRender), "old freed " + firstRender.IsDisposed };
                            List<Label> output = (List<Label>)typeof(ManagerConsole).GetField("labelsOutput", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.Console);
                            foreach (string command in new[] { "help version", "help nothing", "VERSION", "bogus arguments", "fps", "list", "clear" })
                            {
                                manager.Console.RunCommand("clear");
                                manager.Console.RunCommand(command);
                                // Running "clear" first keeps earlier output out of the way. In
                                // the reversed list, everything after the echoed "> command" line
                                // is the command's own output.
                                console[command] = output.Select(label => label.Text).Reverse().SkipWhile(text => text != "> " + command).Skip(1).ToArray();
                            }
                            console["after clear"] = output.Select(label => label.Text).ToArray();
                            // The handler records the last frame number that ran before the game
                            // began to exit.
                            manager.Exiting += (sender, e) => exitedAfter = lastFrame;
                            manager.Console.RunCommand("quit");
                            break;
                    }
                };
                manager.Run();
            }

            Console.WriteLine("input=" + string.Join("|", input));
            foreach (KeyValuePair<string, string[]> pair in console)
                Console.WriteLine(pair.Key + "=" + string.Join("|", pair.Value));
            Console.WriteLine("exited after frame=" + exitedAfter);
            return 0;
        }

        private static int RunMenus(string path)
        {
            Program.args = new CommandArguments(new[] { "-path", path });
            Globals.Path = Constants.CurrentPath(Program.args);

            using (ScriptedManager manager = new ScriptedManager())
            {
                manager.Frame = frame =>
                {
                    // The item's vertical padding of 40 makes it taller than the menu's height of
                    // 60. IsItemVisible(0) must still report it visible.
                    Menu menu = new Menu(manager, "Tall") { styleHeight = 60 };
                    menu.AddItems(new MenuStandardItem("Taller than the menu", () => { }) { paddingVertical = 40 });
                    Seen("tall item", "visible " + menu.IsItemVisible(0));

                    MenuOptionItem option = new MenuOptionItem(manager.textureIconsMenu, "Minimap mode", () => { });
                    option.AddItems("Hold", "Toggle");
                    // An option item that was never changed should give its first option, "Hold",
                    // as its Value.
                    Seen("option item", option.Value);
                    manager.Exit();
                };
                manager.Run();
            }
            return 0;
        }

        /// <summary>
        /// Prints what a step saw at once, so that the steps before a crash are still read.
        /// </summary>
        private static void Seen(string what, string value)
        {
            // Writing each line at once lets RunClient read the steps that ran even if a later
            // step crashes the child.
            Console.WriteLine(what + "=" + value);
        }

        /// <summary>
        /// A client whose console starts a local host on its data folder and joins it as ProcessStart does with -ip; then one
        /// step after another, each waiting for the game to get there.
        /// </summary>
        private static int RunMatch(string path)
        {
            Program.args = new CommandArguments(new[] { "-path", path });
            Globals.Path = Constants.CurrentPath(Program.args);
            // The port is read from the copied server.cfg, which the parent test rewrote to a free
            // port.
            int port = new HostConfig(Globals.Path + "server.cfg").serverPort;

            // 3600 frames limit the whole match script. If a step never succeeds, the client exits
            // and the expected keys are missing.
            using (ScriptedManager manager = new ScriptedManager { Frames = 3600 })
            {
                ScreenMultiplayer game = null;
                int step = 0, stepFrame = 0;
                Func<Screen, string> describe = screen =>
                {
                    // Reads the screen's private "menuMain" menu. It returns the title and the
                    // item labels as two '|' parts, with "?" for any item that is not a
                    // MenuStandardItem.
                    Menu menu = (Menu)screen.GetType().GetField("menuMain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
                    return menu.title.Text + "|items " + string.Join(" ", menu.items.Select(item => item is MenuStandardItem ? ((MenuStandardItem)item).Label : "?"));
                };
                // Moves to the next step only when its condition holds. It records that frame so
                // tap can count from it.
                Action<bool, int> next = (reached, frame) => { if (reached) { step++; stepFrame = frame; } };
                Func<int, int, bool> tap = (frame, key) =>
                {
                    // A key goes down one frame after the step began and up on the next. The step
                    // ends two frames later, so the game has had time to act on it.
                    if (frame == stepFrame + 1 || frame == stepFrame + 2)
                        PushKey(frame == stepFrame + 1, key);
                    return frame == stepFrame + 4;
                };
                manager.Frame = frame =>
                {
                    switch (step)
                    {
                        case 0:
                            manager.Console.RunCommand("host.start");
                            Stopwatch watch = Stopwatch.StartNew();
                            // Polls for up to 30 seconds, every 100 ms, until binding the port
                            // fails. A failed bind means the hosted server now holds the port. If
                            // none fails, the script carries on anyway.
                            while (watch.Elapsed < TimeSpan.FromSeconds(30))
                            {
                                try { using (new UdpClient(new IPEndPoint(IPAddress.Any, port))) { } }
                                catch (SocketException) { break; }
                                Thread.Sleep(100);
                            }
                            manager.Console.RunCommand("host.config serverName Bob's Server");
                            List<Label> output = (List<Label>)typeof(ManagerConsole).GetField("labelsOutput", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.Console);
                            // Searches a snapshot array of the console's private output labels for
                            // the line that reports the new value.
                            Seen("host.config serverName Bob's Server", output.ToArray().First(label => label.Text.StartsWith("serverName")).Text);
                            // These fields are what ScreenMultiplayer connects to, as when the
                            // client starts with -ip.
                            manager.lastConnectValid = true;
                            manager.lastConnectIP = "127.0.0.1";
                            manager.lastConnectPort = port;
                            manager.AddScreen(game = new ScreenMultiplayer());
                            step++;
                            break;
                        case 1:
                            // Waits until the game is running and the map menu is the top screen
                            // of the spawn group. The next step taps Return to leave that menu.
                            next(game.Running && game.screenSpawn.Group.LastScreen is ScreenMultiplayerMenuMap, frame);
                            break;
                        case 2:
                            next(tap(frame, SDLK_RETURN), frame);
                            break;
                        case 3:
                            next(game.screenSpawn.itemSpawn.enabled, frame);
                            break;
                        case 4:
                            next(tap(frame, ' '), frame);
                            break;
                        case 5:
                            next(game.player.active, frame);
                            // The player is killed through a suicide request, which starts the
                            // respawn countdown.
                            if (game.player.active)
                                game.network.SendSuicideRequest(SuicideCause.BadLuck);
                            break;
                        case 6:
                            // A spawn item labelled "Wait …" shows that the countdown is running.
                            // The next tap presses space during that countdown.
                            next(!game.player.active && game.screenSpawn.Showing && game.screenSpawn.itemSpawn.Label.StartsWith("Wait "), frame);
                            break;
                        case 7:
                            next(tap(frame, ' '), frame);
                            break;
                        case 8:
                            Seen("spawn request sent during the countdown", game.network.spawnRequestSent.ToString());
                            // Calls Input directly on the primary weapon item with its first flag
                            // set, which opens that screen without a key press.
                            game.screenSpawn.itemWeaponPrimary.Input(manager, true, false, false, false, false, false);
                            Seen("primary weapon screen", describe(game.screenSpawn.Group.LastScreen));
                            // ForceReload makes the manager reload every screen. Step 9 then reads
                            // the same top screen to check it survived the reload.
                            manager.ForceReload = true;
                            step++;
                            break;
                        case 9:
                            Seen("reloaded", describe(game.screenSpawn.Group.LastScreen));
                            manager.Exit();
                            break;
                    }
                };
                manager.Run();
            }
            return 0;
        }

        /// <summary>
        /// SDL key codes pushed as the sym field: Return, and F1 with its scancode-based value.
        /// </summary>
        private const int SDLK_RETURN = 13, SDLK_F1 = 0x4000003A;

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_PushEvent(byte[] sdlEvent);

        /// <summary>
        /// Builds a raw 56-byte SDL event: the event type in the first four bytes is chosen by
        /// down. Byte 12 holds the pressed state and bytes 20–23 hold the key symbol.
        /// </summary>
        private static void PushKey(bool down, int sym)
        {
            byte[] e = new byte[56];
            BitConverter.GetBytes(down ? 0x300 : 0x301).CopyTo(e, 0);
            e[12] = (byte)(down ? 1 : 0);
            BitConverter.GetBytes(sym).CopyTo(e, 20);
            SDL_PushEvent(e);
        }

        /// <summary>
        /// A text event carries its UTF-8 bytes from offset 12. The rest of the buffer stays zero,
        /// which ends the string.
        /// </summary>
        private static void PushText(string text)
        {
            byte[] e = new byte[56];
            BitConverter.GetBytes(0x303).CopyTo(e, 0);
            Encoding.UTF8.GetBytes(text).CopyTo(e, 12);
            SDL_PushEvent(e);
        }
    }
}
