/*
 * Starts a real Host on a free loopback port, using a temporary copy of the shipped server data,
 * and drives it from a Lidgren client that writes messages the way the game's Network does. The
 * test thread does all the work itself. Pump calls host.Update in a loop until a condition holds,
 * and the Next helpers drain the client queue inside that loop until a matching message arrives.
 * Each test follows one server conversation: the join handshake, password refusal, rcon admin
 * commands, map file transfer, round restart, or the script API and Scripter. Dispose shuts down
 * the client, then the host, then deletes the copied data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

using Lidgren.Network;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Server;
using Telrerex.Engine.Variables;
using Xunit;

namespace Telrerex.Tests
{
    /// <summary>
    /// A real Host on a loopback port with a copy of the shipped server data, and a client writing the messages as the game's Network does.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// The shipped data folder is reached by climbing five levels up from the test output
        /// directory.
        /// </summary>
        static readonly string ShippedData = Path.Combine(AppContext.BaseDirectory, "../../../../../Telrerex.Server/data");
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// The temporary data root ends with a directory separator, so paths such as root + "Maps"
        /// are built by plain concatenation.
        /// </summary>
        string root;
        Host host;
        NetClient client;
        /// <summary>
        /// Collects every message the host's logger emits, so tests can assert on script output.
        /// </summary>
        List<string> log = new List<string>();

        public ServerTests()
        {
            root = Path.Combine(Path.GetTempPath(), "telrerex-server-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(ShippedData, "*", SearchOption.AllDirectories))
            {
                string copy = root + Path.GetRelativePath(ShippedData, file);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            // Binding a UDP socket to port 0 makes the OS pick a free port; the socket is closed
            // again and that port number is handed to the server.
            int port;
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            // Pads every map with a 20000-character XML comment. This makes the file served in the
            // missing-map test larger, and the chunk loop there must reassemble it.
            foreach (string map in Directory.GetFiles(root + "Maps"))
                File.AppendAllText(map, "<!-- " + new string('x', 20000) + " -->");
            // Rewrites only the server_port setting in the copied server.cfg and leaves the rest
            // of the shipped config as it is.
            File.WriteAllText(root + "server.cfg", Regex.Replace(File.ReadAllText(root + "server.cfg"), @"server_port = \d+", "server_port = " + port));

            host = new Host(root);
            // Subscribes before maps and scripts load, so startup messages are captured too.
            host.logger.Logged += entry => log.Add(entry.Message);
            Assert.True(host.ReadMaps());
            Assert.True(host.LoadMatch("", true));

            // The application identifier has to match the server's, "Telrerex_v" plus the version,
            // or Lidgren rejects the connection.
            client = new NetClient(new NetPeerConfiguration("Telrerex_v" + Constants.Version));
            client.Start();
            // Connect is asynchronous; the connection only completes while Pump keeps calling
            // host.Update.
            client.Connect("127.0.0.1", port);
        }

        public void Dispose()
        {
            client.Shutdown("bye");
            host.Exit();
            Directory.Delete(root, true);
        }

        [Fact]
        public void ClientJoinsThroughTheHandshakeAndTheModuleGreetsItWhenReady()
        {
            // The ConnectHello that the server sends first carries the client's id, the map name
            // without ".map", the server name and a flag that is false here.
            NetIncomingMessage init = Next(DataStatus.ConnectHello);
            long id = init.ReadInt64();
            Assert.Equal(host.world.file.Replace(".map", ""), init.ReadString());
            Assert.Equal("Telrerex Dedicated Server", init.ReadString());
            Assert.False(init.ReadBoolean());

            // After the client's hello, the server steps through entities, weapons, skills,
            // players and ready. Each step waits for the client to echo the same status byte
            // before it moves on.
            SendHello("Alice", "");
            Assert.Equal(host.world.entities.Count, Next(DataStatus.ConnectEntities).ReadInt16());
            Send(DataStatus.ConnectEntities);
            // The shipped data defines 17 weapons.
            Assert.Equal(17, Next(DataStatus.ConnectWeapons).ReadInt16());
            Send(DataStatus.ConnectWeapons);

            NetIncomingMessage skills = Next(DataStatus.ConnectSkills);
            List<string> ids = new List<string>();
            // The Int16 prefix counts the skills, and each skill is parsed with Skill.ReadStats so
            // the read position advances correctly.
            for (short i = skills.ReadInt16(); i > 0; i--)
            {
                Skill skill = new Skill();
                skill.ReadStats(skills);
                ids.Add(skill.id);
            }
            // GunRace mode is excluded from the check on the skill list.
            if (host.world.mode != GameMode.GunRace)
                Assert.Equal(new[] { "shield", "regen", "resupply", "invisibility" }, ids);
            Send(DataStatus.ConnectSkills);

            NetIncomingMessage players = Next(DataStatus.ConnectPlayers);
            Assert.Equal(1, players.ReadByte());
            // This byte is skipped unchecked, so the name can be read after it.
            players.ReadByte();
            Assert.Equal("Alice", players.ReadString());
            Send(DataStatus.ConnectPlayers);

            Next(DataStatus.ConnectReady);
            Send(DataStatus.ConnectReady);
            // Becoming ready in host.players is what triggers the script's greeting, so both
            // assertions below depend on this wait.
            Pump(() => host.players.ContainsKey(id) && host.players[id].ready);

            Assert.Contains(log, l => l == "[greeting.py] Alice was greeted");
            Assert.Contains(NextChats(), c => c.message.StartsWith("Welcome to Telrerex Dedicated Server, Alice!"));
        }

        [Fact]
        public void WrongPasswordIsRefusedWithItsReason()
        {
            Next(DataStatus.ConnectHello);
            SendHello("Mallory", "guess");

            // A non-empty password is refused during the hello, before the player is ever added.
            Assert.Equal("Wrong password", NextDisconnect());
            Assert.Empty(host.players);
        }

        [Fact]
        public void AdminSwitchesTheMapByRcon()
        {
            Join("Admin");
            // CheckAvailableMaps returns names without the extension, so ".map" is appended before
            // comparing them with the current file.
            string other = host.CheckAvailableMaps().First(m => m + ".map" != host.world.file);

            SendRcon("map " + other);
            // Admin commands fail until the rcon login below succeeds.
            Assert.StartsWith("YOU SHALL NOT PASS", Next(DataStatus.GameRcon).ReadString());
            SendRcon("rcon telrerex");
            Assert.StartsWith("Correct.", Next(DataStatus.GameRcon).ReadString());

            SendRcon("map " + other);
            // Switching the map disconnects every client with "Restarting..." and empties the
            // player list.
            Assert.Equal("Restarting...", NextDisconnect());
            Assert.Equal(other + ".map", host.world.file);
            Assert.Empty(host.players);
        }

        [Fact]
        public void AdminFindsAndKicksAPlayerByTheNameAsShown()
        {
            Join("Admin");
            SendRcon("rcon telrerex");
            Next(DataStatus.GameRcon);

            // The player is found by the name exactly as the client sent it.
            SendRcon("playerinfo Admin");
            Assert.StartsWith("Name: Admin", Next(DataStatus.GameRcon).ReadString());
            SendRcon("playerkick Admin");
            Assert.Equal("Kicked by an admin.", NextDisconnect());
        }

        [Fact]
        public void MissingMapArrivesThroughFileSenderIntact()
        {
            Next(DataStatus.ConnectHello);
            NetOutgoingMessage missing = client.CreateMessage();
            // The request names the missing kind as MissingMap and passes an empty string, and the
            // server answers with the current map.
            missing.Write((byte)DataStatus.FileMissing);
            missing.Write((byte)FileStatus.MissingMap);
            missing.Write("");
            client.SendMessage(missing, NetDeliveryMethod.ReliableOrdered);

            NetIncomingMessage header = Next(DataStatus.FileHeader);
            // The header carries the path relative to the data root and the total byte length.
            Assert.Equal("Maps/" + host.world.file, header.ReadString());
            byte[] received = new byte[header.ReadInt32()];
            // Each FileBytes message holds an Int32 length followed by that many bytes, written at
            // the running offset until the header's total is filled.
            for (int offset = 0; offset < received.Length; )
            {
                NetIncomingMessage chunk = Next(DataStatus.FileBytes);
                int length = chunk.ReadInt32();
                chunk.ReadBytes(length).CopyTo(received, offset);
                offset += length;
            }

            Assert.Equal(File.ReadAllBytes(root + "Maps/" + host.world.file), received);
        }

        [Fact]
        public void RoundRestartReloadsTheMapFromItsFileWhateverItsShownName()
        {
            HostWorld shown = host.world;
            // Only the display name changes; the restart must still reload the map from
            // shown.file.
            shown.name = "Tiny Arena";

            host.RestartRound();
            Assert.NotSame(shown, host.world);
            Assert.Equal(shown.file, host.world.file);
        }

        [Fact]
        public void ScriptApiFindsNoEntityByAnUnknownNameAndARemovedEventNeverFires()
        {
            // Name lookups in the script API return null for an unknown name instead of throwing.
            Assert.NotNull(host.api.spawns["spawn0"]);
            Assert.Null(host.api.spawns["nowhere"]);
            Assert.Null(host.api.lights["nowhere"]);
            Assert.Null(host.api.sections["nowhere"]);
            Assert.Null(host.api.captures["nowhere"]);
            Assert.Null(host.api.reactors["nowhere"]);
            Assert.Null(host.api.flags["nowhere"]);

            string fired = "";
            // Both events are registered with the same arguments, so "kept" firing alone shows
            // that the removal took effect.
            host.api.event_add("removed", 0, () => fired += "removed ");
            host.api.event_add("kept", 0, () => fired += "kept ");
            host.api.event_remove("removed");
            Pump(() => fired != "");
            Assert.Equal("kept ", fired);
        }

        [Fact]
        public void ScripterPrintsThroughItsOutputAndKeepsTheErrorOfABadScript()
        {
            // A standalone Scripter, separate from the host's, run directly on the copied data
            // root.
            Scripter scripter = new Scripter(root);
            List<string> lines = new List<string>();
            scripter.SetOutput(lines.Add);
            scripter.AddVariable("sv", "server", true);

            // print joins its arguments with a space, as in Python 3, and each call becomes one
            // output line.
            Assert.True(scripter.Run("print('from', sv)\nprint('two')", false));
            Assert.Equal(new[] { "from server", "two" }, lines);

            // The Python 2 print statement is a syntax error, so Run returns false and keeps the
            // exception.
            Assert.False(scripter.Run("print 'python 2'", false));
            Assert.NotNull(scripter.lastException);
            scripter.RemoveVariable("sv");
            Assert.False(scripter.ContainsVariable("sv", true));
        }

        /// <summary>
        /// Walks the full handshake and acknowledges each step without checking its contents, then
        /// waits until any player is ready.
        /// </summary>
        void Join(string name)
        {
            Next(DataStatus.ConnectHello);
            SendHello(name, "");
            foreach (DataStatus step in new[] { DataStatus.ConnectEntities, DataStatus.ConnectWeapons, DataStatus.ConnectSkills, DataStatus.ConnectPlayers, DataStatus.ConnectReady })
            {
                Next(step);
                Send(step);
            }
            Pump(() => host.players.Values.Any(p => p.ready));
        }

        /// <summary>
        /// Field order: name, password, map hash, set global hash, a machine string, then four zero
        /// bytes, all written in the order the server reads them.
        /// </summary>
        void SendHello(string name, string password)
        {
            NetOutgoingMessage outgoing = client.CreateMessage();
            outgoing.Write((byte)DataStatus.ConnectHello);
            outgoing.Write(name);
            outgoing.Write(password);
            outgoing.Write(host.world.hash);
            outgoing.Write(host.world.set.globalHash);
            outgoing.Write("test-machine");
            outgoing.Write((byte)0);
            outgoing.Write((byte)0);
            outgoing.Write((byte)0);
            outgoing.Write((byte)0);
            client.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }

        void SendRcon(string text)
        {
            NetOutgoingMessage outgoing = client.CreateMessage();
            outgoing.Write((byte)DataStatus.GameRcon);
            outgoing.Write(text);
            client.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }

        void Send(DataStatus status)
        {
            NetOutgoingMessage outgoing = client.CreateMessage();
            outgoing.Write((byte)status);
            client.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Reads GameStats messages until one contains chat events. Chats come after six other
        /// event categories, so every earlier field and event has to be read to reach them. For
        /// example, counts[0] = 2 means four Int16 values are skipped. Messages with no chats are
        /// dropped and the loop continues.
        /// </summary>
        List<EventStatsChat> NextChats()
        {
            while (true)
            {
                NetIncomingMessage stats = Next(DataStatus.GameStats);
                stats.ReadUInt32();
                stats.ReadBoolean();
                stats.ReadBoolean();
                stats.ReadByte();
                stats.ReadByte();
                byte[] counts = stats.ReadBytes(9);
                for (int i = 0; i < counts[0] * 2; i++)
                    stats.ReadInt16();
                for (int i = 0; i < counts[1]; i++) EventStatsPlayer.Read(stats, host.world.mode);
                for (int i = 0; i < counts[2]; i++) EventStatsDeath.Read(stats);
                for (int i = 0; i < counts[3]; i++) EventStatsSpawn.Read(stats);
                for (int i = 0; i < counts[4]; i++) EventStatsSwitch.Read(stats);
                for (int i = 0; i < counts[5]; i++) EventStatsPickup.Read(stats);
                for (int i = 0; i < counts[6]; i++) EventStatsScore.Read(stats);
                if (counts[7] > 0)
                    return Enumerable.Range(0, counts[7]).Select(i => EventStatsChat.Read(stats)).ToList();
            }
        }

        /// <summary>
        /// ReadByte consumes the status byte in the match, so the returned message is positioned at
        /// its first field.
        /// </summary>
        NetIncomingMessage Next(DataStatus status)
        {
            return Next(m => m.MessageType == NetIncomingMessageType.Data && (DataStatus)m.ReadByte() == status);
        }

        string NextDisconnect()
        {
            // A StatusChanged message starts with the status byte, followed by the disconnect
            // reason string.
            NetIncomingMessage message = Next(m => m.MessageType == NetIncomingMessageType.StatusChanged && (NetConnectionStatus)m.ReadByte() == NetConnectionStatus.Disconnected);
            return message.ReadString();
        }

        /// <summary>
        /// Messages that don't match are read and discarded. Reading stops at the first match, so
        /// later messages stay queued for the next call.
        /// </summary>
        NetIncomingMessage Next(Func<NetIncomingMessage, bool> match)
        {
            NetIncomingMessage found = null;
            Pump(() =>
            {
                NetIncomingMessage message;
                while (found == null && (message = client.ReadMessage()) != null)
                    if (match(message))
                        found = message;
                return found != null;
            });
            return found;
        }

        /// <summary>
        /// Each pass checks the 15-second limit, runs one host update, then sleeps 2 ms, so the
        /// condition is first checked before any update runs.
        /// </summary>
        void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < Timeout, "timed out");
                host.Update();
                Thread.Sleep(2);
            }
        }
    }
}
