/*
 * Checks the client console's host commands by running a client in a child process and reading
 * what it prints. The test builds a folder with only Maps, Sets and server.cfg, points server.cfg
 * at a free port, and runs this test assembly through dotnet exec with HostCommandProgram.Command
 * and that folder. Each printed key=value line becomes an entry to assert on.
 * HostCommandProgram.Run is what the child executes: on one frame of a scripted client it starts a
 * host, connects a Network to it, runs host commands and captures their console output, stops the
 * host, and then prints everything seen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Server;
using Telrerex.Engine.Variables;
using Telrerex.Game;
using Telrerex.Game.Core;
using Xunit;

namespace Telrerex.Tests
{
    /// <summary>
    /// xUnit runs tests of the same collection one at a time; this test shares the ClientShell
    /// collection.
    /// </summary>
    [Collection("ClientShell")]
    public class HostCommandTests
    {
        static readonly string ShippedData = Path.Combine(AppContext.BaseDirectory, "../../../../../Telrerex.Server/data");

        /// <summary>
        /// The client runs in a child process of this assembly (see HostCommandProgram): its console starts a local host on the
        /// client's data folder, which the client's own Network reaches on loopback, and stops it.
        /// </summary>
        [Fact]
        public void HostStartInTheConsoleServesTheClientDataFolderOnLoopbackAndHostStopEndsIt()
        {
            string path = Path.Combine(Path.GetTempPath(), "telrerex-hostcmd-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(ShippedData, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(ShippedData, file);
                // Only the maps, sets and server.cfg are copied, giving a client data folder that
                // also holds a server config.
                if (!relative.StartsWith("Maps") && !relative.StartsWith("Sets") && relative != "server.cfg") continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path + relative));
                File.Copy(file, path + relative);
            }
            int port;
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            // Only server_port is rewritten here, by matching its digits.
            File.WriteAllText(path + "server.cfg", Regex.Replace(File.ReadAllText(path + "server.cfg"), @"server_port = \d+", "server_port = " + port));

            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // dotnet exec runs this test assembly as a program; the command name and the folder
            // follow as its arguments.
            foreach (string arg in new[] { "exec", typeof(HostCommandTests).Assembly.Location, HostCommandProgram.Command, path })
                start.ArgumentList.Add(arg);
            Dictionary<string, string> seen = new Dictionary<string, string>();
            using (Process child = Process.Start(start))
            {
                string line;
                // Reads until the child closes its output. Each line is split at its first '='
                // into key and value, a repeated key overwrites the earlier one, and lines without
                // '=' are ignored.
                while ((line = child.StandardOutput.ReadLine()) != null)
                    if (line.Contains('='))
                        seen[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                child.WaitForExit();
            }
            Directory.Delete(path, true);

            Assert.Equal("Telrerex Dedicated Server", seen["hello"]);
            Assert.Equal("Telrerex Dedicated Server", seen["host.config serverName"]);
            Assert.Equal("serverSlots is now: 3", seen["host.config serverSlots 3"]);
            // Run joins the lines of a command's output with '|', which is why the pattern uses
            // them as separators.
            Assert.Matches(@"^Server name: Telrerex Dedicated Server\|Server port: " + port + @"\|Map file: \w+\.map\|Map name: \w+\|Map mode: \w+\|Players: 0/3$", seen["host"]);
            Assert.Equal("The server was shut down by the administrator", seen["disconnected"]);
            Assert.Equal("The host is already stopped.", seen["host.stop"]);
            Assert.Equal("The host is not running.", seen["host after stop"]);
        }
    }

    /// <summary>
    /// Run by ClientShellProgram.Main with HostCommandProgram.Command and a client data folder: a client whose console runs
    /// host.start, whose Network connects to that host, then host, host.config and host.stop; prints what was seen.
    /// </summary>
    public static class HostCommandProgram
    {
        /// <summary>
        /// The argument that selects this program in the child; the test passes it right after the
        /// assembly path.
        /// </summary>
        public const string Command = "host-command";

        /// <summary>
        /// Sets the client's path statics from the folder and reads the port from the same
        /// server.cfg the host will use. It then runs a scripted client whose Frame callback does
        /// all the work and ends with Exit. The pairs seen are printed only after manager.Run has
        /// returned and the manager is disposed.
        /// </summary>
        public static int Run(string path)
        {
            Program.args = new CommandArguments(new[] { "-path", path });
            Globals.Path = Constants.CurrentPath(Program.args);
            int port = new HostConfig(Globals.Path + "server.cfg").serverPort;
            Dictionary<string, string> seen = new Dictionary<string, string>();

            using (ClientShellProgram.ScriptedManager manager = new ClientShellProgram.ScriptedManager())
            {
                manager.Frame = frame =>
                {
                    // The script runs on this one frame only.
                    if (frame != 1) return;
                    // The console's private output label list, read by reflection.
                    List<Label> output = (List<Label>)typeof(ManagerConsole).GetField("labelsOutput", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.Console);
                    // Runs a command and returns the text shown after its echo. The label texts
                    // are reversed, the last line equal to "> " plus the command is found, and
                    // everything after it is joined with '|'. If no echo is found, LastIndexOf
                    // gives -1 and every line is returned.
                    Func<string, string> run = command =>
                    {
                        manager.Console.RunCommand(command);
                        List<string> lines = output.Select(label => label.Text).Reverse().ToList();
                        return string.Join("|", lines.Skip(lines.LastIndexOf("> " + command) + 1));
                    };

                    manager.Console.RunCommand("host.start");
                    Stopwatch watch = Stopwatch.StartNew();
                    // Waits up to 30 s for the host to bind the port; PortFree stops succeeding
                    // once the port is taken.
                    while (PortFree(port) && watch.Elapsed < TimeSpan.FromSeconds(30))
                        Thread.Sleep(100);

                    Network network = new Network(manager) { serverIP = "127.0.0.1", serverPort = port };
                    // The hello handler records the server name, which the test compares with the
                    // host.config reply.
                    network.OnConnectHello += () => { network.ReadServerProperties(); seen["hello"] = network.serverName; };
                    network.OnServerDisconnect += () => seen["disconnected"] = network.incoming.ReadString();
                    network.Connect();
                    Pump(network, () => seen.ContainsKey("hello"));

                    foreach (string command in new[] { "host.config serverName", "host.config serverSlots 3", "host" })
                        seen[command] = run(command);

                    manager.Console.RunCommand("host.stop");
                    // Waits for the disconnect reason; the next line then joins ManagerHost's
                    // private thread for up to 10 s, so the commands after it run once that thread
                    // has ended.
                    Pump(network, () => seen.ContainsKey("disconnected"));
                    ((Thread)typeof(ManagerHost).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.Server)).Join(10000);
                    // Run a second time, host.stop and host report the stopped state.
                    seen["host.stop"] = run("host.stop");
                    seen["host after stop"] = run("host");
                    // Exit lets manager.Run return, after which the pairs are printed.
                    manager.Exit();
                };
                manager.Run();
            }

            foreach (KeyValuePair<string, string> pair in seen)
                Console.WriteLine(pair.Key + "=" + pair.Value);
            return 0;
        }

        /// <summary>
        /// Binding the port on any address succeeds only while nothing else holds it, and the
        /// socket is released at once.
        /// </summary>
        private static bool PortFree(int port)
        {
            try
            {
                using (new UdpClient(new IPEndPoint(IPAddress.Any, port))) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike Match.Pump, it gives up quietly after 20 s. An event that never came leaves its
        /// key out of the output, and the test's lookup of that key then fails.
        /// </summary>
        private static void Pump(Network network, Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                network.Update();
                Thread.Sleep(2);
            }
        }
    }
}
