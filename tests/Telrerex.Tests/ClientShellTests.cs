using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;
using Telrerex.Game;
using Telrerex.Game.Core;
using Xunit;

namespace Telrerex.Tests
{
    [CollectionDefinition("ClientShell", DisableParallelization = true)]
    public class ClientShellCollection { }

    [Collection("ClientShell")]
    public class ClientShellTests
    {
        private static string NewDataFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "telrerex-client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path + Path.DirectorySeparatorChar;
        }

        [Fact]
        public void OptionsAndKeyBindingsAreSavedAndReadBackAtTheNextStart()
        {
            string file = NewDataFolder() + "config.cfg";

            ManagerConfig config = new ManagerConfig(file);
            config.mpPlayerName = "  Tester ";
            config.mpCrosshairType = CrosshairType.Circle;
            config.mpCrosshairColor = CrosshairColor.DarkBlue;
            config.clientVolumeMusic = 40;
            config.screenMousetrap = 5;
            config.serverPort = 80;
            config.KEY_WALK_UP = config.GetKeyFromString("I");
            config.KEY_SPAWN = config.GetKeyFromString("P");
            config.KEY_MELEE = config.GetKeyFromString("");
            config.SetKeyBinds();
            config.Save(true);

            ManagerConfig restarted = new ManagerConfig(file);
            Assert.Equal("Tester", restarted.mpPlayerName);
            Assert.Equal(CrosshairType.Circle, restarted.mpCrosshairType);
            Assert.Equal(CrosshairColor.DarkBlue, restarted.mpCrosshairColor);
            Assert.Equal(40, restarted.clientVolumeMusic);
            Assert.Equal(2, restarted.screenMousetrap);
            Assert.Equal(1000, restarted.serverPort);
            Assert.Equal(Keys.I, restarted.KEY_WALK_UP);
            Assert.Equal(Keys.P, restarted.KEY_SPAWN);
            Assert.Equal(Keys.None, restarted.KEY_MELEE);
            Assert.Equal(Keys.F1, restarted.KEY_CONSOLE);
        }

        /// <summary>
        /// A process holds one MonoGame game at most (a second one, or one made after a disposed one, fails), and other
        /// tests keep a window open: the client runs in a child process of this assembly (see ClientShellProgram), which
        /// prints what its input saw frame by frame and what the console wrote for each command.
        /// </summary>
        [Fact]
        public void ClientCountsKeysOnReleaseHandsTypedTextOutOnceAndRunsConsoleCommands()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { "exec", typeof(ClientShellTests).Assembly.Location, ClientShellProgram.Command, NewDataFolder() })
                start.ArgumentList.Add(arg);
            Dictionary<string, string[]> seen = new Dictionary<string, string[]>();
            using (Process child = Process.Start(start))
            {
                string line;
                while ((line = child.StandardOutput.ReadLine()) != null)
                    if (line.Contains('='))
                        seen[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1).Split('|');
                child.WaitForExit();
            }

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
            Assert.Equal(new[] { "" }, seen["after clear"]);
            Assert.InRange(int.Parse(seen["exited after frame"][0]), 6, 7);
        }
    }

    /// <summary>
    /// The entry point of this assembly: with ClientShellProgram.Command and a data folder it runs a client whose frames
    /// send keys and text through SDL and console commands, and prints what was seen.
    /// </summary>
    public static class ClientShellProgram
    {
        public const string Command = "client-shell";

        internal class ScriptedManager : Manager
        {
            public Action<int> Frame;
            private int frame;

            protected override void Update(GameTime gameTime)
            {
                base.Update(gameTime);
                Frame(frame++);
                if (frame > 60) Exit();
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == HostCommandProgram.Command)
                return HostCommandProgram.Run(args[1]);
            if (args.Length < 2 || args[0] != Command)
                return 1;

            Program.args = new CommandArguments(new[] { "-path", args[1] });
            Globals.Path = Constants.CurrentPath(Program.args);
            List<string> input = new List<string>();
            Dictionary<string, string[]> console = new Dictionary<string, string[]>();
            int lastFrame = 0, exitedAfter = 0;

            using (ScriptedManager manager = new ScriptedManager())
            {
                manager.Frame = frame =>
                {
                    lastFrame = frame;
                    Input keys = manager.Input;
                    switch (frame)
                    {
                        case 0:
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
                            input.Add(string.Format("pressed {0} typed {1}", keys.KeyPressed(Keys.A), keys.TypedText));
                            PushKey(true, 8);
                            PushKey(true, 27);
                            PushText("c");
                            break;
                        case 5:
                            input.Add("typed " + keys.TypedText.Replace("\b", "<bs>"));
                            break;
                        case 6:
                            List<Label> output = (List<Label>)typeof(ManagerConsole).GetField("labelsOutput", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.Console);
                            foreach (string command in new[] { "help version", "help nothing", "VERSION", "bogus arguments", "fps", "list", "clear" })
                            {
                                manager.Console.RunCommand("clear");
                                manager.Console.RunCommand(command);
                                console[command] = output.Select(label => label.Text).Reverse().SkipWhile(text => text != "> " + command).Skip(1).ToArray();
                            }
                            console["after clear"] = output.Select(label => label.Text).ToArray();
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

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_PushEvent(byte[] sdlEvent);

        private static void PushKey(bool down, int sym)
        {
            byte[] e = new byte[56];
            BitConverter.GetBytes(down ? 0x300 : 0x301).CopyTo(e, 0);
            e[12] = (byte)(down ? 1 : 0);
            BitConverter.GetBytes(sym).CopyTo(e, 20);
            SDL_PushEvent(e);
        }

        private static void PushText(string text)
        {
            byte[] e = new byte[56];
            BitConverter.GetBytes(0x303).CopyTo(e, 0);
            Encoding.UTF8.GetBytes(text).CopyTo(e, 12);
            SDL_PushEvent(e);
        }
    }
}
