/*
 * Drives a real Host on loopback with clients built from the game's own Network, checking joining,
 * file transfer, shooting, chat and the remote console end to end. Match copies the shipped server
 * data into a temporary folder, rewrites chosen server.cfg settings plus a free port, and loads a
 * map on the host. Join gives each Client its own empty data folder and pumps until the handshake
 * reaches its ready step. Client wires each Network event to the reply the game would send,
 * records stats events for the tests, and offers MoveTo and Shoot for sending world updates. Host
 * and clients advance only inside Match.Pump, so every wait in a test goes through it.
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

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;
using Telrerex.Engine.Server;
using Telrerex.Game;
using Telrerex.Game.Core;
using Xunit;

using ClientPlayer = Telrerex.Game.Player;
using ClientWorld = Telrerex.Game.World;

namespace Telrerex.Tests
{
    /// <summary>
    /// Clients made of the game's own Network, answering the server as ScreenMultiplayer does, against a real Host on loopback
    /// (a glyphless font stands in for the overlay font, so no GraphicsDevice is needed).
    /// </summary>
    public class GameTests : IDisposable
    {
        /// <summary>
        /// Five folders up from the test binaries lies the server project's data folder. Match
        /// copies everything under it, so tests edit only the copy.
        /// </summary>
        static readonly string ShippedData = Path.Combine(AppContext.BaseDirectory, "../../../../../Telrerex.Server/data");

        /// <summary>
        /// One game client: its Network plus the state the tests read, filled in by the event
        /// handlers wired in the constructor.
        /// </summary>
        internal class Client
        {
            public Network network;
            public string path;
            public ClientWorld world;
            public ClientPlayer player;
            public bool ready;
            /// <summary>
            /// The event lists only ever grow across stats messages, so tests count or search them
            /// instead of reading the latest message.
            /// </summary>
            public List<EventStatsDeath> deaths = new List<EventStatsDeath>();
            public List<EventStatsSpawn> spawns = new List<EventStatsSpawn>();
            public List<string> files = new List<string>();
            /// <summary>
            /// Unlike the lists, this one is cleared and refilled on each stats message, so it
            /// holds only the most recent round scores.
            /// </summary>
            public List<short> scoresRound = new List<short>();
            public List<EventStatsScore> scored = new List<EventStatsScore>();
            public List<EventStatsMode> modes = new List<EventStatsMode>();
            /// <summary>
            /// Latest player stats by player index; each new entry read replaces the one stored
            /// before it.
            /// </summary>
            public Dictionary<byte, EventStatsPlayer> stats = new Dictionary<byte, EventStatsPlayer>();
            /// <summary>
            /// Once a stats message sets it, it stays true, because ReadStats ORs into it.
            /// </summary>
            public bool endmatch;
            public List<EventStatsChat> chats = new List<EventStatsChat>();
            /// <summary>
            /// Remote console replies in arrival order; the rcon test indexes them by the order its
            /// commands were sent.
            /// </summary>
            public List<string> rcon = new List<string>();
            /// <summary>
            /// Null until the server's disconnect message arrives, which lets tests wait on it.
            /// </summary>
            public string disconnect;

            /// <summary>
            /// All handlers are attached before Connect, so each handshake step the server sends
            /// already has its reply in place.
            /// </summary>
            public Client(string name, int port, string path)
            {
                this.path = path;
                network = new Network(null) { playerName = name, serverPass = "", serverIP = "127.0.0.1", serverPort = port };
                // After reading the server properties the map load is tried at once; if files are
                // missing, LoadMap asks for them instead.
                network.OnConnectHello += () => { network.ReadServerProperties(); LoadMap(); };
                // A new FileReceiver for each file header, writing under this client's own folder.
                network.OnFileHeader += () => network.fileReceiver = new FileReceiver(network.incoming, path);
                // Receive returns true when a file is complete. The map load is retried after
                // every complete file, so it succeeds once the map and all its set files are
                // present.
                network.OnFileBytes += () => { if (network.fileReceiver.Receive(network.incoming)) { files.Add(network.fileReceiver.filePath); LoadMap(); } };
                // These three steps are acknowledged directly, with nothing loaded locally.
                network.OnConnectEntities += network.SendLoadedEntities;
                network.OnConnectWeapons += network.SendLoadedWeapons;
                network.OnConnectSkills += network.SendLoadedSkills;
                // Keeps the player object ReadPlayerList returns; MoveTo and Shoot fill it in and
                // send it.
                network.OnConnectPlayers += () => { player = network.ReadPlayerList(null, null); network.SendLoadedPlayers(); };
                // This flag is what Match.Join waits on.
                network.OnConnectReady += () => { ready = true; network.SendReady(); };
                network.OnGameStats += ReadStats;
                // Empty handlers for messages the tests ignore.
                network.OnGameWorld += () => { };
                network.OnGameVoip += () => { };
                network.OnGameRcon += () => rcon.Add(network.incoming.ReadString());
                network.OnStatusConnected += () => { };
                network.OnStatusDisconnected += () => { };
                network.OnServerDisconnect += () => disconnect = network.incoming.ReadString();
                network.Connect();
            }

            /// <summary>
            /// Each try builds a fresh ClientWorld, so nothing from a failed load carries over. On
            /// success the map and set hashes are reported. On failure it asks for the missing map,
            /// or for the set file named by errorFile.
            /// </summary>
            void LoadMap()
            {
                world = new ClientWorld();
                try
                {
                    world.LoadMap(network.serverMap, path);
                    network.SendMapLoaded(world.hash, world.set.globalHash, 0, 0, 0, 0);
                }
                catch (Exception)
                {
                    // Only MissingMap is treated specially; any other failure is reported as a
                    // missing set file.
                    if (world.fileError == FileStatus.MissingMap)
                        network.SendFileMissing(FileStatus.MissingMap);
                    else
                        network.SendFileMissing(FileStatus.MissingSet, world.set.errorFile);
                }
            }

            /// <summary>
            /// Reads a stats message field by field, in the order the server writes it. Every field
            /// must be consumed, including those ignored here, or the later ones would be read from
            /// the wrong position. The nine count bytes give how many entries of each section
            /// follow, in the order the loops below read them.
            /// </summary>
            void ReadStats()
            {
                network.incoming.ReadUInt32();
                network.incoming.ReadBoolean();
                endmatch |= network.incoming.ReadBoolean();
                network.incoming.ReadByte();
                network.incoming.ReadByte();
                byte[] counts = network.incoming.ReadBytes(9);
                scoresRound.Clear();
                // counts[0] round scores are kept, then a second block of the same length is read
                // and dropped.
                for (int i = 0; i < counts[0]; i++) scoresRound.Add(network.incoming.ReadInt16());
                for (int i = 0; i < counts[0]; i++) network.incoming.ReadInt16();
                // Parsing depends on world.mode, so this needs the world LoadMap created.
                for (int i = 0; i < counts[1]; i++) { EventStatsPlayer evt = EventStatsPlayer.Read(network.incoming, world.mode); stats[evt.index] = evt; }
                for (int i = 0; i < counts[2]; i++) deaths.Add(EventStatsDeath.Read(network.incoming));
                for (int i = 0; i < counts[3]; i++) spawns.Add(EventStatsSpawn.Read(network.incoming));
                for (int i = 0; i < counts[4]; i++) EventStatsSwitch.Read(network.incoming);
                for (int i = 0; i < counts[5]; i++) EventStatsPickup.Read(network.incoming);
                for (int i = 0; i < counts[6]; i++) scored.Add(EventStatsScore.Read(network.incoming));
                for (int i = 0; i < counts[7]; i++) chats.Add(EventStatsChat.Read(network.incoming));
                for (int i = 0; i < counts[8]; i++) modes.Add(EventStatsMode.Read(network.incoming));
            }

            /// <summary>
            /// Looks up this client's own entry in stats, so it throws KeyNotFoundException until a
            /// stats message has listed this player.
            /// </summary>
            public Team Team { get { return (Team)stats[network.playerIndex].team; } }

            /// <summary>Reports this player standing at a point, as the game's world update does.</summary>
            public void MoveTo(Vector2 position)
            {
                // The local player object is marked active and moved before SendWorldData sends
                // it.
                player.active = true;
                player.position = position;
                network.SendWorldData(player, player.weaponPrimary);
            }

            /// <summary>Reports a bullet of a weapon hitting at a point, as the game's world update does.</summary>
            public void Shoot(Vector2 at, byte weapon)
            {
                // Each shot takes the next bulletIndex, and both the position argument and exit
                // are the target point.
                Bullet bullet = new Bullet(network.playerIndex, network.bulletIndex++, at, 0, 0, 4) { weapon = weapon, exit = at };
                // Bullet and hit are queued before the world data is sent, the order the game's
                // world update uses.
                network.QueueBullet(bullet);
                network.QueueBulletHit(bullet);
                network.SendWorldData(player, weapon);
            }
        }

        /// <summary>A real Host on loopback with a copy of the shipped data (some settings changed), and the clients joined to it.</summary>
        internal class Match : IDisposable
        {
            /// <summary>
            /// Temporary folder ending in a separator. Server files go under server/, and each
            /// client gets a folder named after it in lower case.
            /// </summary>
            public string root;
            public Host host;
            int port;
            /// <summary>
            /// Every joined client, pumped together with the host and shut down with the match.
            /// </summary>
            List<Client> clients = new List<Client>();

            public Match(string map, params string[] settings)
            {
                root = Path.Combine(Path.GetTempPath(), "telrerex-game-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
                foreach (string file in Directory.GetFiles(ShippedData, "*", SearchOption.AllDirectories))
                {
                    string copy = root + "server/" + Path.GetRelativePath(ShippedData, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }

                // Binding a UDP socket to port 0 lets the system choose a free port. The probe is
                // disposed before the host starts, so the host can take that port.
                using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                    port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
                string cfg = root + "server/server.cfg";
                string text = File.ReadAllText(cfg);
                // Each setting replaces the whole line that starts with its first word followed by
                // " = ", so a key has effect only if the shipped server.cfg already has it. For
                // example, "wait_spawn = 0" overwrites the line beginning "wait_spawn = ". The
                // port setting is applied last.
                foreach (string setting in settings.Append("server_port = " + port))
                    text = Regex.Replace(text, "(?m)^" + setting.Split(' ')[0] + " = [^\r\n]*", setting);
                File.WriteAllText(cfg, text);

                // These statics are process-wide, so every Match sets the same values before its
                // Host is built.
                Program.uid = "test-machine";
                Program.fontChat = new SpriteFont(null, new List<Rectangle> { Rectangle.Empty }, new List<Rectangle> { Rectangle.Empty }, new List<char> { ' ' }, 0, 0, new List<Vector3> { Vector3.Zero }, ' ');
                Globals.Delta = 1f / 30f;
                host = new Host(root + "server/");
                // The test fails right away if the map does not load.
                Assert.True(host.LoadMatch(map, true));
            }

            /// <summary>
            /// Client peers are shut down first, then the host, and the temporary folder is removed
            /// last.
            /// </summary>
            public void Dispose()
            {
                foreach (Client client in clients)
                    client.network.clientMain.Shutdown("bye");
                host.Exit();
                Directory.Delete(root, true);
            }

            /// <summary>
            /// Blocks in Pump until the client's ready handler runs, so the returned client has
            /// finished the handshake, including any file transfer.
            /// </summary>
            public Client Join(string name)
            {
                string path = root + name.ToLowerInvariant() + "/";
                Directory.CreateDirectory(path);
                Client client = new Client(name, port, path);
                clients.Add(client);
                Pump(() => client.ready);
                return client;
            }

            /// <summary>
            /// Runs one host update and one update per client each round until done returns true,
            /// failing the test after the given seconds. done is checked before any update, so a
            /// condition that is already true returns at once. Everything runs on the test thread;
            /// the short sleep gives loopback packets time to arrive.
            /// </summary>
            public void Pump(Func<bool> done, int seconds = 20)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (!done())
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
                    host.Update();
                    foreach (Client client in clients)
                        client.network.Update();
                    Thread.Sleep(2);
                }
            }
        }

        /// <summary>
        /// xUnit creates a new instance for every fact, so each test gets its own deathmatch Match,
        /// which Dispose tears down.
        /// </summary>
        Match match = new Match("dm_tiny");
        Host host { get { return match.host; } }

        public void Dispose()
        {
            match.Dispose();
        }

        [Fact]
        public void TwoClientsJoinAndAShotReportedInAWorldUpdateKillsTheOther()
        {
            Client alice = match.Join("Alice");
            Client bob = match.Join("Bob");

            // Each client records a spawn event for both players, so a count of two on both sides
            // means both have spawned.
            alice.network.SendSpawnRequest();
            bob.network.SendSpawnRequest();
            match.Pump(() => alice.spawns.Count == 2 && bob.spawns.Count == 2);

            // Server-side players are looked up by name; Bob's Network must list only Alice's
            // index among its players.
            Telrerex.Engine.Server.Player victim = host.players.Values.Single(p => p.name == "Bob");
            Telrerex.Engine.Server.Player shooter = host.players.Values.Single(p => p.name == "Alice");
            Assert.Equal(new[] { shooter.index }, bob.network.players.Keys);
            // Alice's local copy is put where the server has her, so her world update agrees with
            // the host.
            alice.player.active = true;
            alice.player.position = shooter.position;
            // A new shot is reported on every pump round until both clients have recorded a death.
            match.Pump(() =>
            {
                alice.Shoot(victim.position, alice.player.weaponPrimary);
                return alice.deaths.Count > 0 && bob.deaths.Count > 0;
            });

            foreach (Client client in new[] { alice, bob })
            {
                EventStatsDeath death = client.deaths.Single();
                Assert.Equal(shooter.index, death.killer);
                Assert.Equal(victim.index, death.victim);
                Assert.Equal((byte)DeathCause.ByWeapon, death.cause);
            }
            Assert.False(victim.active);
            Assert.Equal(1, shooter.kills);
        }

        [Fact]
        public void AMissingMapAndItsSetAreReceivedThroughFileReceiverAndTheMapLoads()
        {
            // Carol's folder starts empty, so the map and its set files all arrive through
            // FileReceiver during Join.
            Client carol = match.Join("Carol");

            Assert.Equal(new[] { "Maps/dm_tiny.map", "Sets/basic/set.xml", "Sets/basic/tiles.png" }, carol.files.OrderBy(f => f));
            Assert.Equal(File.ReadAllBytes(match.root + "server/Maps/dm_tiny.map"), File.ReadAllBytes(match.root + "carol/Maps/dm_tiny.map"));
            Assert.Equal(host.world.hash, carol.world.hash);
            Assert.Equal(GameMode.Deathmatch, carol.world.mode);
        }

        [Fact]
        public void ChatToAllReachesEveryoneAndTeamChatIsRelayedForTheSendersTeamOnly()
        {
            using Match tdm = new Match("tdm_tiny");
            // Team chat needs teams, so this test builds its own team deathmatch Match on a
            // separate port, alongside the class's Match.
            Client alice = tdm.Join("Alice");
            Client bob = tdm.Join("Bob");
            alice.network.SendSpawnRequest();
            bob.network.SendSpawnRequest();
            tdm.Pump(() => alice.spawns.Count == 2 && bob.spawns.Count == 2);
            Team aliceTeam = tdm.host.players.Values.Single(p => p.name == "Alice").team;
            Assert.NotEqual(aliceTeam, tdm.host.players.Values.Single(p => p.name == "Bob").team);

            alice.network.SendChatMessage("hello all", false);
            alice.network.SendChatMessage("hello team", true);
            // Only messages from Alice are counted, on both clients, until each has her two.
            tdm.Pump(() => alice.chats.Count(c => c.name == "Alice") == 2 && bob.chats.Count(c => c.name == "Alice") == 2);

            foreach (Client client in new[] { alice, bob })
            {
                EventStatsChat[] chats = client.chats.Where(c => c.name == "Alice").ToArray();
                Assert.Equal(new[] { "hello all", "hello team" }, chats.Select(c => c.message));
                // The team field carries Team.Everyone for chat to all and Alice's team for team
                // chat, as received by both clients.
                Assert.Equal((byte)Team.Everyone, chats[0].team);
                Assert.Equal((byte)aliceTeam, chats[1].team);
            }
        }

        [Fact]
        public void AnRconCommandFromTheConsoleGetsTheServersReplyAndAKickReachesThePlayerWithItsReason()
        {
            Client alice = match.Join("Alice");
            Client bob = match.Join("Bob");

            // The commands are sent in this order and one reply each is expected in the same
            // order. The reply to the first server.players must not list Alice, while the one
            // after server.rcon must. The kick's reply is the fourth entry, and Bob gets its
            // reason as his disconnect string.
            alice.network.SendRconMessage(new ConsoleCommand("server.players").Message);
            alice.network.SendRconMessage(new ConsoleCommand("server.rcon telrerex").Message);
            alice.network.SendRconMessage(new ConsoleCommand("server.players").Message);
            alice.network.SendRconMessage(new ConsoleCommand("server.playerkick Bob").Message);
            match.Pump(() => alice.rcon.Count == 4 && bob.disconnect != null);

            Assert.DoesNotContain("Alice", alice.rcon[0]);
            Assert.Contains("Alice", alice.rcon[2]);
            Assert.Equal("Player Bob was kicked.", alice.rcon[3]);
            Assert.Equal("Kicked by an admin.", bob.disconnect);
        }
    }
}
