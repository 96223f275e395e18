/*
 * Runs the game server: LoadMatch reads the configuration, loads the map, builds the weapon and
 * skill tables, runs the module scripts and starts a Lidgren NetServer. After that, the caller
 * invokes Update repeatedly; it drains incoming messages into the Read* handlers and then advances
 * the timed world, stats, voip and upload work. Most state changes are not sent when they happen.
 * Handlers and simulation steps queue them through CreateWorld* and CreateStats* into per-kind
 * dictionaries and sets, and UpdateWorld and UpdateStats pack them into one message per tick and
 * clear them. A new client moves through a chain of handshake steps, each confirmation triggering
 * the next Send* step, until it is marked ready and starts receiving broadcasts. Match ends, map
 * changes and round restarts all go back through LoadMatch or RestartRound, which rebuild the
 * queues, scores and timers that every other method shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Lidgren.Network;
using Lidgren.Network.Xna;

using Microsoft.Xna.Framework;

using Krypton.Common;

using Telrerex.Engine.Server.Api;
using Telrerex.Engine.Components;

using Telrerex.Engine.Variables;

namespace Telrerex.Engine.Server
{
    /// <summary>
    /// The maps list must be filled, for example by ReadMaps, before LoadMatch is called with an
    /// empty name, because the rotation is read only from that list; admins and maps are the only
    /// collections created in the constructor and kept across matches.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Replaced on every LoadMatch by a HostConfig read from server.cfg, so the default
        /// instance built in the constructor only applies until the first match loads.
        /// </summary>
        public HostConfig config;
        /// <summary>
        /// Recreated in each LoadMatch, so variables that scripts defined during the previous match
        /// are not carried into the next one.
        /// </summary>
        public Scripter scripter;
        public Logger logger;
        /// <summary>
        /// Replaced by LoadMap, which also runs on round restarts when the map flag is set; code
        /// that keeps entity references across a restart would be holding objects from the old
        /// world.
        /// </summary>
        public HostWorld world;

        /// <summary>
        /// Joined to file names by plain string concatenation (server.cfg, maps.cfg, Modules/,
        /// Maps/, Sets/), so it needs to end with a directory separator for those names to land
        /// inside the directory.
        /// </summary>
        public string path;
        public string machine;

        /// <summary>
        /// Stopwatch tick count captured at the end of a successful LoadMatch; timeNow counts
        /// seconds from that moment, so the clock restarts with every match.
        /// </summary>
        public long timeStart;
        public Random random = new Random();
        /// <summary>
        /// Seconds per Stopwatch tick. Example: with a frequency of 10,000,000 ticks per second
        /// this is 1e-7, and 25,000,000 ticks after timeStart timeNow reads 2.5 seconds.
        /// </summary>
        public double timeFreq = 1.0 / System.Diagnostics.Stopwatch.Frequency;
        public double timeNow { get { return (System.Diagnostics.Stopwatch.GetTimestamp() - timeStart) * timeFreq; } }

        /// <summary>
        /// Set to true at the start of each Update and to false by LoadMatch. A match reload
        /// triggered while messages are being read therefore skips the simulation half of that same
        /// Update.
        /// </summary>
        public bool process;
        /// <summary>
        /// now, last and elapsed are in seconds on the timeNow clock; elapsed is the gap between
        /// this Update and the previous one that got past the loadTheMap check.
        /// </summary>
        public double now;
        public double last;
        public double elapsed;
        public NetPeerConfiguration serverConfig;
        public NetIncomingMessage incoming;
        public NetOutgoingMessage outgoing;
        public NetServer serverMain;
        public PoemStack poemStack;
        public ApiMultiplayer api;

        /// <summary>
        /// Keyed by the Lidgren RemoteUniqueIdentifier. Network messages and chunk occupancy refer
        /// to players by their one-byte index instead, and ReturnByIndex maps that index back to
        /// this key.
        /// </summary>
        public Dictionary<long, Player> players;
        /// <summary>
        /// Keyed by the byte id that clients send in hello, equip and world messages; LoadMatch
        /// copies each key into the weapon's gID.
        /// </summary>
        public Dictionary<byte, Weapon> weapons;
        public Dictionary<byte, Skill> skills;
        /// <summary>
        /// Active file uploads; UpdateSenders pumps each one at the upload rate and drops it once
        /// Send reports completion.
        /// </summary>
        public List<FileSender> senders;
        /// <summary>
        /// scoresRound holds the current round's per-team scores, and scoresRoundPrev is the copy
        /// taken at the end of the previous Update. scoresGlobal adds up the per-Update
        /// differences, so it keeps growing when RestartScores zeroes the round scores.
        /// </summary>
        public List<short> scoresGlobal;
        public List<short> scoresRound;
        public List<short> scoresRoundPrev;

        /// <summary>
        /// Connections that passed the hello checks; an entry is added in ReadConnectHello and
        /// removed by PlayerAdd during the same call.
        /// </summary>
        public Dictionary<long, NetConnection> pending;
        /// <summary>
        /// Lower-cased names currently taken. ReturnCorrectName reserves entries here, disconnects
        /// free them, and the rcon player commands look names up here.
        /// </summary>
        public List<string> names;
        /// <summary>
        /// Rotation list; LoadMatch never clears it, and ReadMaps appends lower-cased, trimmed
        /// lines from maps.cfg.
        /// </summary>
        public List<string> maps;
        public List<string> modules;
        public List<string> whitelist;
        /// <summary>
        /// Machine strings of players who gave the correct rcon password; an entry is removed when
        /// that player disconnects.
        /// </summary>
        public List<string> admins;
        /// <summary>
        /// Prefix that HandleScriptExecution puts before every line a script prints; it is set just
        /// before each script runs so that output carries the script's name.
        /// </summary>
        public string scriptOutput;

        /// <summary>
        /// Recomputed from whitelist.cfg on every LoadMatch; true only when the file yielded at
        /// least one entry.
        /// </summary>
        public bool serverWhitelist;
        /// <summary>
        /// Forces UpdateStats to send on its next call instead of waiting for the stats interval;
        /// cleared after each send.
        /// </summary>
        public bool sendStats;
        /// <summary>
        /// endRound is raised by RestartRound and reset to endMatch after every stats send, so a
        /// round end is reported in exactly one stats message unless the match is over.
        /// </summary>
        public bool endRound;
        /// <summary>
        /// True while a delayed RestartRound is pending; it blocks a second rcon restart and
        /// Predator round checks until RestartRound clears it.
        /// </summary>
        public bool endRoundCalled;
        /// <summary>
        /// endMatch is assigned from the mode check on every world tick; endMatchForce is the rcon
        /// request, returned by each check so the next tick ends the match.
        /// </summary>
        public bool endMatch;
        public bool endMatchForce;

        /// <summary>
        /// Progress values run from 0 to 1 and are sent as whole percentages; serverScoreLimit and
        /// the time limits are set per mode by RestartScores.
        /// </summary>
        public float serverRoundProgress;
        public float serverMatchProgress;
        public float serverRoundTimeLimit;
        public float serverMatchTimeLimit;
        public float serverScoreLimit;
        public float serverScoreSpeed;

        /// <summary>
        /// elapsedTime collects the seconds since the last world tick, counted only while players
        /// are connected, and is cleared after each tick; the match and round timers add it once
        /// per tick.
        /// </summary>
        public float elapsedTime;
        public float elapsedScoreTime;
        public float elapsedMatchTime;
        public float elapsedRoundTime;
        /// <summary>
        /// Incremented by every RestartRound; Predator compares it with serverScoreLimit as a round
        /// count.
        /// </summary>
        public float elapsedRounds;
        public Team winningTeam;

        /// <summary>
        /// Counts stats sends since the last full refresh; reaching Consts.GAME_WORLD_PASSES queues
        /// the state of every player and entity again.
        /// </summary>
        public byte worldResetPasses;
        /// <summary>
        /// Incremented after each world send and written into both world and stats messages.
        /// </summary>
        public uint worldCurrentTick;

        /// <summary>
        /// Each rate is the interval in seconds between sends, and each time is the `now` value at
        /// which the next send is due. Example: a rateWorld of 20 gives 0.05 seconds between world
        /// messages.
        /// </summary>
        public double updateWorldRate;
        public double updateWorldTime;
        public double updateWorldTimeLast;

        public double updateStatsRate;
        public double updateStatsTime;

        public double updateUploadRate;
        public double updateUploadTime;

        public double updateVoipRate;
        public double updateVoipTime;

        /// <summary>
        /// -1 means no end-of-match countdown has started; UpdateEndMatch replaces it with a
        /// deadline.
        /// </summary>
        public double endMatchTime;

        /// <summary>
        /// Dictionary queues are keyed by player id or entity index, so queuing the same object
        /// twice in one tick keeps only the latest state; the sets collect one-off events such as
        /// shots, hits and melee swings.
        /// </summary>
        private Dictionary<long, EventWorldPlayer> queueWorldPlayers;
        private Dictionary<short, EventWorldLight> queueWorldLights;
        private Dictionary<short, EventWorldStation> queueWorldStations;
        private Dictionary<short, EventWorldSection> queueWorldSections;
        private Dictionary<short, EventWorldCapture> queueWorldCaptures;
        private Dictionary<short, EventWorldReactor> queueWorldReactors;
        private Dictionary<short, EventWorldFlag> queueWorldFlags;
        private HashSet<EventWorldGrenade> queueWorldGrenades;
        private HashSet<EventWorldBullet> queueWorldBullets;
        private HashSet<EventWorldSkill> queueWorldSkills;
        private HashSet<EventWorldMelee> queueWorldMelees;
        private HashSet<EventWorldHit> queueWorldHits;

        /// <summary>
        /// Stats queues follow the same pattern as the world queues: players are keyed by id,
        /// everything else is a set of events written once and cleared.
        /// </summary>
        private Dictionary<long, EventStatsPlayer> queueStatsPlayers;
        private HashSet<EventStatsSwitch> queueStatsSwitches;
        private HashSet<EventStatsPickup> queueStatsPickups;
        private HashSet<EventStatsDeath> queueStatsDeaths;
        private HashSet<EventStatsSpawn> queueStatsSpawns;
        private HashSet<EventStatsScore> queueStatsScores;
        private HashSet<EventStatsChat> queueStatsChats;
        private HashSet<EventStatsMode> queueStatsModes;

        /// <summary>
        /// While true, Update only refreshes its clock and returns, reading no messages and running
        /// no simulation; LoadMap sets it to false when a map loads.
        /// </summary>
        public bool loadTheMap = true;
        public bool serverLocal = true;
        /// <summary>
        /// Reset by ReadModules on each LoadMatch and set to false for the rest of the map as soon
        /// as any module or map script fails.
        /// </summary>
        public bool serverScripts = true;
        /// <summary>
        /// Starts at -1 so the first advance in LoadMatch selects the first map in the rotation.
        /// </summary>
        public int mapIndex = -1;

        public Host(string path)
        {
            // Only the logger, the default config and the two long-lived lists exist before
            // LoadMatch; everything else is created per match.
            this.config = new HostConfig();
            this.logger = new Logger(LogLevel.Info);
            this.maps = new List<string>();
            this.admins = new List<string>();

            this.path = path;
            this.machine = ConvertHash.CheckUID();
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            logger.WriteSystem("TELREREX SERVER version {0} build {1}", Constants.Version, Constants.Build);
            logger.WriteSystem("Press F4 to safely close the server.\n");
        }

        /// <summary>
        /// Prepares the server to begin a new match.
        /// </summary>
        /// <param name="name">The name of a map to load. When left empty, the next map on the list is loaded.</param>
        /// <param name="next">if set to <c>true</c> [next].</param>
        /// <returns>true: the match is ready to start; false: something went wrong while preparing the match.</returns>
        public bool LoadMatch(string name = "", bool next = true)
        {
            string strMap = name;
            // process is cleared so an Update that triggered this reload skips its simulation
            // half. last is zeroed because timeStart is reset at the end, which makes the next
            // elapsed equal to the seconds since the reload.
            process = false;
            elapsed = 0;
            last = 0;

            // With no name, the rotation is used: next advances and wraps the index, while next
            // set to false reloads the current entry. Example: maps ["a","b"], mapIndex 1, next
            // true gives index 2, which wraps to 0, so "a" loads.
            if (string.IsNullOrEmpty(name))
            {
                if (maps.Count == 0)
                {
                    logger.WriteError("There were no maps defined in the map list!");
                    logger.WriteError("Please add some maps to the rotation list before trying to load.");
                    loadTheMap = true;
                    return false;
                }

                if (next)
                {
                    mapIndex++;

                    if (mapIndex >= maps.Count)
                    {
                        mapIndex = 0;
                    }
                }

                strMap = maps[mapIndex];
            }
            else
            {
                strMap = name;
            }

            // Reading server.cfg on every match means edits to it take effect from the next map,
            // including the log level applied just below.
            config = new HostConfig(this.path + "server.cfg");
            poemStack = new PoemStack();

            scripter = new Scripter(this.path);
            // Script output is routed to HandleScriptExecution, which logs it at debug level
            // behind scriptOutput.
            scripter.SetOutput(HandleScriptExecution);
            scriptOutput = "";
            logger.Level = config.logLevel;

            worldResetPasses = 0;
            worldCurrentTick = 0;

            // Example: rateStats of 4 gives updateStatsRate 0.25, so stats go out every quarter
            // second unless sendStats forces an earlier send.
            updateWorldRate = 1f / config.rateWorld;
            updateStatsRate = 1f / config.rateStats;
            updateUploadRate = 1f / config.rateUpload;
            updateVoipRate = 1f / config.rateVoip;

            // -1 is below any timeNow value, so the first Update that reaches each check sends or
            // processes at once.
            updateWorldTime = -1;
            updateStatsTime = -1;
            updateUploadTime = -1;
            updateVoipTime = -1;

            updateWorldTimeLast = 0;

            sendStats = false;
            endRound = false;
            endRoundCalled = false;
            endMatch = false;
            endMatchForce = false;
            endMatchTime = -1;

            elapsedTime = 0;
            elapsedScoreTime = 0;
            elapsedMatchTime = 0;
            elapsedRoundTime = 0;
            elapsedRounds = 0;
            winningTeam = Team.Spectator;

            // A missing or empty whitelist file turns the whitelist off for this match instead of
            // rejecting everyone.
            serverWhitelist = ReadWhitelist();
            serverScripts = ReadModules();

            // All per-match collections start empty, so every client joins the new match through
            // the full handshake again.
            pending = new Dictionary<long, NetConnection>();
            players = new Dictionary<long, Player>();
            weapons = new Dictionary<byte, Weapon>();
            skills = new Dictionary<byte, Skill>();
            senders = new List<FileSender>();
            names = new List<string>();
            scoresRound = new List<short>();
            // Global scores are cleared only here, per match; RestartScores keeps their values and
            // only extends the list.
            scoresGlobal = new List<short>();

            serverRoundProgress = 0;
            serverMatchProgress = 0;
            // The per-mode limit is assigned later by RestartScores; this clamp only affects the
            // carried-over value until then.
            serverScoreLimit = MathHelper.Clamp(serverScoreLimit, 0, short.MaxValue);
            serverRoundTimeLimit = 0;
            serverMatchTimeLimit = 0;

            // Queues are created before the map loads and before any script runs.
            CreateWorldLists();
            CreateStatsLists();

            if (!LoadMap(strMap))
            {
                this.loadTheMap = false;
                return false;
            }

            // The byte keys are the ids used on the wire. ReturnValidWeapon falls back to the
            // first enabled weapon of a slot in this dictionary's enumeration order, so the order
            // of insertion affects which weapon replaces an invalid choice.
            weapons.Add(0x0, Weapon.P8);
            weapons.Add(0x1, Weapon.M93R2);
            weapons.Add(0x2, Weapon.MAGNUM);
            weapons.Add(0x3, Weapon.C500);
            weapons.Add(0x4, Weapon.C550b);
            weapons.Add(0x5, Weapon.S40);
            weapons.Add(0x6, Weapon.PP300);
            weapons.Add(0x7, Weapon.UMP90);
            weapons.Add(0x8, Weapon.MG100);
            weapons.Add(0x9, Weapon.MG110);
            weapons.Add(0xA, Weapon.SPAS9);
            weapons.Add(0xB, Weapon.SAIGA);
            weapons.Add(0xC, Weapon.RPG2);
            weapons.Add(0xD, Weapon.RPG9);
            weapons.Add(0xE, Weapon.FragGrenade);
            weapons.Add(0xF, Weapon.FlashGrenade);
            weapons.Add(0x10, Weapon.SmokeGrenade);

            // Runs after the table is filled because ReadWeaponStats walks keys 0 up to the weapon
            // count.
            ReadWeaponStats();

            foreach (KeyValuePair<byte, Weapon> weapon in weapons)
            {
                weapon.Value.gID = weapon.Key;
            }

            // In GunRace the skill table stays empty, so ReturnValidSkill yields 0, skill lookups
            // in UpdatePlayers and the hit checks find nothing, and no skill takes effect.
            if (world.mode != GameMode.GunRace)
            {
                skills.Add(0x0, Skill.Shield);
                skills.Add(0x1, Skill.Regen);
                skills.Add(0x2, Skill.Resupply);
                skills.Add(0x3, Skill.Invisibility);

                ReadSkillStats();
            }

            foreach (KeyValuePair<byte, Skill> skill in skills)
            {
                skill.Value.gID = skill.Key;
            }

            // Needs world.mode from LoadMap and, in GunRace, the weapon table, which
            // ReadGunRaceConfig receives.
            RestartScores();

            // Modules run after the map script that LoadMap already ran. A false result from Run
            // is turned into its stored exception so both kinds of failure reach one handler,
            // which disables scripting and stops running the remaining modules.
            if (serverScripts)
            {
                foreach (string str in modules)
                {
                    try
                    {
                        scriptOutput = "[" + str + "] ";

                        if (scripter.Run(File.ReadAllText(path + "Modules/" + str), false))
                        {
                            logger.WriteInfo("Script \"{0}\" executed successfully.", str);
                        }
                        else
                        {
                            throw scripter.lastException;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteError("There was an error in the module script ({0}): {1}", str, ex.Message);
                        logger.WriteError("All scripts are disabled until next map.");
                        this.serverScripts = false;
                        break;
                    }
                }
            }

            try
            {
                // The application identifier includes the version, so Lidgren rejects clients
                // built with a different one; ReadStatusMessage rewords that rejection reason as
                // "Incompatible version".
                serverConfig = new NetPeerConfiguration("Telrerex_v" + Constants.Version);
                // Lidgren disables discovery requests and unconnected data by default; enabling
                // them is what lets ReadDiscoveryRequest and ReadUnconnectedData receive anything.
                serverConfig.EnableMessageType(NetIncomingMessageType.DiscoveryRequest);
                serverConfig.EnableMessageType(NetIncomingMessageType.UnconnectedData);
                serverConfig.Port = config.serverPort;
                serverConfig.EnableUPnP = true;

                // Cleared before construction so that a throwing NetServer constructor leaves
                // serverMain null and no reference to the previous server object remains; Exit
                // checks for null.
                serverMain = null;
                serverMain = new NetServer(serverConfig);
                serverMain.Start();
            }
            catch (Exception ex)
            {
                logger.WriteError("The server could not be started. (Are you running another instance already?)");
                logger.WriteDebug(ex.Message);
                // On failure the host sits idle: Update returns early while loadTheMap is true.
                this.loadTheMap = true;
                return false;
            }

            // Resetting the clock here pairs with last = 0 above, so timers for the new match
            // start near zero.
            timeStart = System.Diagnostics.Stopwatch.GetTimestamp();
            return true;
        }

        /// <summary>
        /// Loads the match's map.
        /// </summary>
        /// <param name="map">The name of a map to load.</param>
        /// <returns>true: the map was successfully loaded; false: that didn't seem to work out.</returns>
        public bool LoadMap(string map)
        {
            try
            {
                // Any exception from building the world, rebinding the API or the final log
                // reaches the outer catch, which reports the map as not loaded.
                world = new HostWorld(map, path);

                // The script variable "sv" is rebound to a new API object for this host before the
                // map script runs.
                RestartApi();

                // Runs only while scripting is still enabled. A failing map script disables all
                // scripts but the map still counts as loaded; on a round restart with the map flag
                // the map script runs again.
                if (serverScripts && world.script.Length > 0)
                {
                    try
                    {
                        scriptOutput = "[Map Script] ";

                        if (scripter.Run(world.script.ToString(), false))
                        {
                            logger.WriteInfo("Map script executed successfully.");
                        }
                        else
                        {
                            throw scripter.lastException;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteError("Error in map script: {0}", ex.Message);
                        logger.WriteError("All scripts are disabled until next map.");
                        this.serverScripts = false;
                    }
                }

                logger.WriteInfo("Loaded map \"{0}\" on {1}", world.name, world.mode);
                this.loadTheMap = false;
                return true;
            }
            catch (Exception ex)
            {
                logger.WriteError("The map \"{0}\" could not be loaded: {1}", map, ex.Message);
                this.loadTheMap = true;
                return false;
            }
        }

        public void Update()
        {
            process = true;
            // Returning early just below leaves last unchanged; LoadMatch later resets last and
            // the clock together.
            now = timeNow;
            elapsed = now - last;

            if (loadTheMap)
            {
                return;
            }

            // Drains everything Lidgren has queued this frame; each handled message is recycled
            // back to Lidgren's pool, and every handler reads from the shared incoming field.
            while ((incoming = serverMain.ReadMessage()) != null)
            {
                switch (incoming.MessageType)
                {
                    // Game data starts with a DataStatus byte; each handler then reads the
                    // remaining fields in the order the client wrote them, and most ignore senders
                    // not yet in players.
                    case NetIncomingMessageType.Data:
                        long id = incoming.SenderConnection.RemoteUniqueIdentifier;
                        DataStatus status = (DataStatus)incoming.ReadByte();

                        switch (status)
                        {
                            case DataStatus.GameWorld: ReadGameWorld(id); break;
                            case DataStatus.GameVoip: ReadGameVoip(id); break;
                            case DataStatus.GameRcon: ReadGameRcon(id); break;
                            case DataStatus.GameChat: ReadGameChat(id); break;
                            case DataStatus.GameSpawn: ReadGameSpawn(id); break;
                            case DataStatus.GameEquip: ReadGameEquip(id); break;
                            case DataStatus.GameSwitch: ReadGameSwitch(id); break;
                            case DataStatus.GamePlayer: ReadGamePlayer(id); break;
                            case DataStatus.GameSuicide: ReadGameSuicide(id); break;
                            case DataStatus.ConnectHello: ReadConnectHello(id); break;
                            case DataStatus.ConnectEntities: ReadConnectEntities(id); break;
                            case DataStatus.ConnectPlayers: ReadConnectPlayers(id); break;
                            case DataStatus.ConnectWeapons: ReadConnectWeapons(id); break;
                            case DataStatus.ConnectSkills: ReadConnectSkills(id); break;
                            case DataStatus.ConnectReady: ReadConnectReady(id); break;
                            case DataStatus.FileMissing: ReadFileMissing(id); break;
                            default: logger.WriteDebug("{0}: {1} from client {2}", incoming.MessageType, status, id); break;
                        }
                        break;

                    case NetIncomingMessageType.StatusChanged:
                        ReadStatusMessage();
                        break;

                    case NetIncomingMessageType.UnconnectedData:
                        ReadUnconnectedData();
                        break;

                    case NetIncomingMessageType.DiscoveryRequest:
                        ReadDiscoveryRequest();
                        break;

                    // Other message types, such as Lidgren's own debug and warning messages, are
                    // logged; when the payload is not a readable string the message's ToString is
                    // logged instead.
                    default:
                        string text = "";

                        try
                        {
                            text = incoming.ReadString();
                        }
                        catch (System.Exception)
                        {
                            text = incoming.ToString();
                        }
                        finally
                        {
                            logger.WriteDebug("{0}: {1}", incoming.MessageType, text);
                        }
                        break;
                }

                serverMain.Recycle(incoming);
            }

            // Per-team score changes since the previous Update are folded into the global totals.
            // Example: previous [3,5], current [4,5] adds 1 to scoresGlobal[0]; because
            // RestartScores zeroes both lists together, a round reset produces no negative delta.
            if (process)
            {
                for (int i = 0, len = scoresRound.Count; i < len; i++)
                {
                    if (scoresRoundPrev[i] != scoresRound[i])
                    {
                        scoresGlobal[i] += (short)(scoresRound[i] - scoresRoundPrev[i]);
                    }
                }

                // A copy is taken so that later changes to scoresRound show up as a difference on
                // the next Update.
                scoresRoundPrev = new List<short>(scoresRound);

                // With no players connected, elapsedTime does not grow and no world or stats
                // messages are built, so match and round timers stop on an empty server.
                if (players.Count > 0)
                {
                    elapsedTime += (float)elapsed;

                    UpdateWorld();
                    UpdateStats();
                    if (config.optionVoip)
                        UpdateVoip();
                }

                // Once the match has ended, file uploads pause and the end-of-match countdown runs
                // instead.
                if (endMatch)
                    UpdateEndMatch();
                else
                    UpdateSenders();

                // Advancing the poem stack is what eventually runs scheduled round restarts
                // through the callbacks attached in ReadGameRcon and ScheduleEndround.
                poemStack.Update((float)elapsed);
            }

            last = now;
        }

        /// <summary>
        /// Exits this instance.
        /// </summary>
        public void Exit()
        {
            if (serverMain != null)
            {
                logger.WriteInfo("Shutting down the server...");
                serverMain.Shutdown("The server was shut down by the administrator");
            }
        }

        /// <summary>
        /// Reads the state of each client in NetIncomingMessageType.StatusChanged
        /// </summary>
        private void ReadStatusMessage()
        {
            // A StatusChanged payload is the new status byte followed by a reason string.
            NetConnectionStatus connectionStatus = (NetConnectionStatus)incoming.ReadByte();
            long senderId = incoming.SenderConnection.RemoteUniqueIdentifier;

            if (connectionStatus == NetConnectionStatus.Connected)
            {
                logger.WriteInfo("New connection request... (ip: {0}:{1})", incoming.SenderConnection.RemoteEndPoint.Address, incoming.SenderConnection.RemoteEndPoint.Port);

                // Only players that completed hello count toward the slot limit; connections still
                // in the handshake are not counted.
                if (players.Count >= config.serverSlots)
                {
                    incoming.SenderConnection.Disconnect("Server is full");
                }
                else
                {
                    // Init message: the client's own id, the map name without ".map", the server
                    // name, whether a password is set (the password itself is not sent), the
                    // rates, the limits and the option flags, in the order the client reads them.
                    outgoing = serverMain.CreateMessage();
                    outgoing.Write((byte)ConnectStatus.Init);

                    outgoing.Write(senderId);
                    outgoing.Write(world.file.Replace(".map", ""));
                    outgoing.Write(config.serverName);
                    outgoing.Write(config.serverPass != "");
                    outgoing.Write(config.rateWorld);
                    outgoing.Write(config.rateStats);
                    outgoing.Write(config.rateVoip);

                    outgoing.Write(serverScoreLimit);
                    outgoing.Write(serverMatchTimeLimit);
                    outgoing.Write(serverRoundTimeLimit);
                    outgoing.Write(config.waitEndMatch);

                    outgoing.Write((byte)config.serverSpectator);
                    outgoing.Write(config.optionVoip);
                    outgoing.Write(config.optionVoipAll);
                    outgoing.Write(config.optionKillcam);
                    outgoing.Write(config.optionMinimap);
                    outgoing.Write(config.optionOverlays);

                    outgoing.Write(config.grAll);

                    incoming.SenderConnection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);
                }
            }
            else if (connectionStatus == NetConnectionStatus.Disconnected)
            {
                // Lidgren reports a version mismatch with this reason text; it is reworded before
                // logging.
                string strReason = incoming.ReadString();

                if (strReason == "Wrong application identifier!")
                {
                    strReason = "Incompatible version";
                }

                // For a registered player, every other client is told to remove the index, the
                // name and admin entry are freed, and the script callback runs while the player is
                // still in players; the removal from players comes last.
                if (players.ContainsKey(senderId))
                {
                    Player player = players[senderId];

                    logger.WriteInfoError("Player disconnected: {0} (reason: {1})", player.name, strReason);

                    outgoing = serverMain.CreateMessage();
                    outgoing.Write((byte)ConnectStatus.Remove);
                    outgoing.Write(player.index);

                    serverMain.SendToAll(outgoing, incoming.SenderConnection, NetDeliveryMethod.ReliableOrdered, 0);

                    if (names.Contains(player.name.ToLower()))
                    {
                        names.Remove(player.name.ToLower());
                    }

                    if (admins.Contains(player.machine))
                    {
                        admins.Remove(player.machine);
                    }

                    api.OnPlayerDisconnect(player, strReason);

                    players.Remove(senderId);
                }
                else
                {
                    // A client that dropped before finishing hello has at most a pending entry to
                    // discard.
                    if (pending.ContainsKey(senderId))
                    {
                        pending.Remove(senderId);
                    }

                    logger.WriteInfo("Connection request cancelled... (ip: {0}; reason: {1})", incoming.SenderConnection.RemoteEndPoint.Address.ToString(), strReason);
                }
            }
            else
            {
                logger.WriteDebug("{0}: {1}", incoming.MessageType, incoming.ReadString());
            }
        }

        /// <summary>
        /// Reads unconnected and unaccepted data from NetIncomingMessageType.UnconnectedData
        /// </summary>
        private void ReadUnconnectedData()
        {
            System.Net.IPEndPoint ip = incoming.SenderEndPoint;

            // Malformed packets from unconnected senders cause only a logged warning because the
            // whole read is wrapped.
            try
            {
                UnconStatus status = (UnconStatus)incoming.ReadByte();

                switch (status)
                {
                    // Master ping gets a bare pong; an Info request gets the status byte followed
                    // by the same server summary used for discovery.
                    case UnconStatus.MasterPing:
                        outgoing = serverMain.CreateMessage();
                        outgoing.Write((byte)UnconStatus.MasterPong);
                        serverMain.SendUnconnectedMessage(outgoing, ip);
                        break;

                    case UnconStatus.Info:
                        outgoing = serverMain.CreateMessage();
                        outgoing.Write((byte)UnconStatus.Info);
                        SendServerInfo(outgoing);

                        serverMain.SendUnconnectedMessage(outgoing, ip);
                        logger.WriteTrace("{0}:{1} sent unconnected data...", ip.Address, ip.Port);
                        break;

                    default:
                        logger.WriteTrace("UnconnectedData {0} from client {1}:{2}", status, ip.Address, ip.Port);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.WriteWarn("UnconnectedData received from {0}:{1}, but I found an error...\n{2}", ip.Address, ip.Port, ex);
            }
        }

        /// <summary>
        /// Reads a discovery request from NetIncomingMessageType.DiscoveryRequest
        /// </summary>
        private void ReadDiscoveryRequest()
        {
            System.Net.IPEndPoint ip = incoming.SenderEndPoint;

            try
            {
                // Unlike the unconnected Info reply, the discovery response carries the summary
                // with no leading status byte.
                outgoing = serverMain.CreateMessage();
                SendServerInfo(outgoing);

                serverMain.SendDiscoveryResponse(outgoing, ip);
                logger.WriteTrace("{0}:{1} requested discovery...", ip.Address, ip.Port);
            }
            catch (Exception ex)
            {
                logger.WriteWarn("Tried to send DiscoveryResponse to {0}:{1}, but I found an error...\n{2}", ip.Address, ip.Port, ex);
            }
        }

        /// <summary>
        /// Reads the client's world updates from DataStatus.GameWorld
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGameWorld(long id)
        {
            // World input is ignored from unknown senders and after the match has ended.
            if (!players.ContainsKey(id) || endMatch)
            {
                return;
            }

            Player player = players[id];

            // A dead player cannot keep sprinting, a skill or a flashlight active, whatever the
            // client reports.
            if (!player.active)
            {
                player.sprinting = false;
                player.usingSkill = false;
                player.flashlight = false;
            }

            // The movement block is read even for inactive players so the read position stays
            // aligned with the counters that follow; it is applied only while the player is alive.
            if (incoming.ReadBoolean())
            {
                Vector2 varPos = incoming.ReadVector2();
                short varRotation = incoming.ReadInt16();
                byte varWeapon = incoming.ReadByte();
                bool varUsingSkill = incoming.ReadBoolean();
                bool varSprinting = incoming.ReadBoolean();
                bool varFlashlight = incoming.ReadBoolean();

                if (player.active)
                {
                    player.position = varPos;
                    // Rotation arrives as whole degrees in an Int16. Example: 90 becomes about
                    // 1.5708 radians.
                    player.rotation = MathHelper.ToRadians(varRotation);
                    player.usingSkill = varUsingSkill;
                    player.sprinting = varSprinting;
                    player.flashlight = varFlashlight;
                    player.weapon = varWeapon;
                }
            }

            // Queued on every packet; the id-keyed queue keeps only the newest snapshot per tick.
            CreateWorldPlayer(player, id);

            // Four counts and two flags come first, then the records in fixed order: bullets,
            // bullet hits, station touches, grenade hits. C# evaluates call arguments left to
            // right, so the inline reads match the wire order.
            short bulletCount = incoming.ReadInt16();
            short hitCount = incoming.ReadInt16();
            short stationHitCount = incoming.ReadInt16();
            short grenadeHitCount = incoming.ReadInt16();
            bool meleeRequested = incoming.ReadBoolean();
            bool grenadeRequested = incoming.ReadBoolean();

            if (bulletCount > 0)
            {
                for (int i = 0; i < bulletCount; i++)
                {
                    CreateWorldBullet(player.index, incoming.ReadByte(), incoming.ReadByte(), incoming.ReadVector2(), incoming.ReadInt16());
                }
            }

            if (hitCount > 0)
            {
                for (int i = 0; i < hitCount; i++)
                {
                    // Each hit record is weapon id, bullet index, impact position and exit
                    // position.
                    CheckBulletHit(id, player, incoming.ReadByte(), incoming.ReadByte(), incoming.ReadVector2(), incoming.ReadVector2());
                }
            }

            if (stationHitCount > 0)
            {
                for (int i = 0; i < stationHitCount; i++)
                {
                    CheckStationHit(id, player, incoming.ReadVector2());
                }
            }

            if (grenadeHitCount > 0)
            {
                for (int i = 0; i < grenadeHitCount; i++)
                {
                    // The grenade id passes through ReturnValidWeapon, so an unknown or disabled
                    // id becomes the first enabled grenade before the table lookup.
                    CheckGrenadeHit(id, player, weapons[ReturnValidWeapon(incoming.ReadByte(), WeaponSlot.Grenade)], incoming.ReadVector2());
                }
            }

            if (meleeRequested)
            {
                // The melee check uses the server's stored position, not a value from the packet.
                CheckMeleeHit(player.id, player, player.position);
            }

            if (grenadeRequested)
            {
                // Predator players throw their override grenade; rotation is converted back to
                // whole degrees for the event.
                CreateWorldGrenade(player.index, player.position, (IsPredator(player)) ? player.grenadeO : player.grenade, (short)MathHelper.ToDegrees(player.rotation));
            }
        }

        /// <summary>
        /// Reads and stores the client's voip packet from DataStatus.GameVoip
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGameVoip(long id)
        {
            if (!config.optionVoip || !players.ContainsKey(id))
            {
                return;
            }

            Player player = players[id];
            // Position is in bits, so it is divided by 8 to count the bytes still unread. Example:
            // a 200-byte message with one byte read has Position 8, leaving 199 bytes of audio.
            int totalBufferSize = incoming.LengthBytes - (int)incoming.Position / 8;
            // Chunks pile up per player until UpdateVoip relays and clears them.
            player.voipbuffer.Add(incoming.ReadBytes(totalBufferSize));
        }

        /// <summary>
        /// Reads a RCON message from DataStatus.GameRcon
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGameRcon(long id)
        {
            if (!players.ContainsKey(id))
            {
                return;
            }

            Player player = players[id];
            Command command = new Command(incoming.ReadString());
            string reply = string.Empty;

            // For the login command only the word "rcon" is logged, so the password never reaches
            // the log.
            logger.WriteDebug("[RCON] {0}: {1}", players[id].name, (command.function == "rcon") ? "rcon" : command.message);

            // Admin rights are tied to the player's machine string. Before login, only "rcon
            // <password>" is accepted; afterwards every command in the switch below is available.
            if (!admins.Contains(player.machine))
            {
                if (command.function == "rcon")
                {
                    if (!command.HasArguments)
                    {
                        reply = "You expect me to let you admin without a password? Fool. Give me one.";
                    }
                    else
                    {
                        if (command.argument != config.serverRcon)
                        {
                            reply = "That's the wrong password, you bot.";
                        }
                        else
                        {
                            admins.Add(player.machine);
                            reply = "Correct. Access granted. Welcome. *insert more welcome phrases here*";
                        }
                    }
                }
                else
                {
                    reply = "YOU SHALL NOT PASS!! Really... you must log in first.";
                }
            }
            else
            {
                try
                {
                    switch (command.function)
                    {
                        case "list":
                            reply =
@"info
players
playerinfo [name]
playerkick [name]
next
reload, restart
map [file]
triggerendmatch, forceendmatch, endmatch
restartround, rr";
                            break;


                        case "info":
                            reply = string.Format("Server name: {0}\nServer port: {1}\nMap file: {2}\nMap name: {3}\nMap mode: {4}\nPlayers: {5}/{6}",
                                config.serverName, config.serverPort, world.file, world.name, world.mode, serverMain.ConnectionsCount, config.serverSlots);
                            break;


                        case "players":
                            reply = "Players in the server:\n";

                            foreach (KeyValuePair<long, Player> _player in players)
                            {
                                reply += string.Format("\n{0} (IP {1}:{2}) (UID:{3}) (CID:{4})", _player.Value.name, _player.Value.ip, _player.Value.port, _player.Value.machine, _player.Value.connection.RemoteUniqueIdentifier);
                            }

                            break;


                        case "playerinfo":
                            if (!command.HasArguments)
                            {
                                reply = "You have given me no dice. And by dice, I mean a name.";
                            }
                            else if (!names.Contains(command.argument.ToLower()))
                            {
                                reply = "I didn't find that minion... maybe he'll come here tomorrow?";
                            }
                            else
                            {
                                // The name was checked against names first, and ReturnByName
                                // compares case-insensitively.
                                Player found = ReturnByName(command.argument.ToLower());
                                reply = string.Format("Name: {0}\nUID:  {1}\nCID:  {2}\nIP:   {3}:{4}\n\nHealth: {5}\n\nScore:  {6}\nKills:  {7}\nDeaths: {8}\nKDR:    {9}",
                                    found.name, found.machine, found.connection.RemoteUniqueIdentifier, found.ip, found.port,
                                    found.health, found.score, found.kills, found.deaths, found.kills / (found.deaths == 0 ? 1 : found.deaths));
                            }

                            break;


                        case "playerkick":
                            if (!command.HasArguments)
                            {
                                reply = "You have given me no dice. And by dice, I mean a name.";
                            }
                            else if (!names.Contains(command.argument.ToLower()))
                            {
                                reply = "I didn't find that minion... maybe he'll come here tomorrow?";
                            }
                            else
                            {
                                Player found = ReturnByName(command.argument.ToLower());
                                reply = string.Format("Player {0} was kicked.", found.name);
                                // Only the disconnect is started here; the player is removed from
                                // players when the StatusChanged message for it arrives.
                                found.connection.Disconnect("Kicked by an admin.");
                            }

                            break;


                        case "restartround":
                        case "rr":
                            if (endMatch)
                            {
                                reply = "The match is over. Please use server.reload instead to restart the map.";
                                break;
                            }
                            else if (endRoundCalled)
                            {
                                reply = "The round is already restarting...";
                                break;
                            }
                            else
                            {
                                // Arguments are "duration stats spawn teams map", with "1" or
                                // "true" for the flags. Example: "rr 5 1 0 1" waits 5 seconds,
                                // resets stats, does not spawn players, swaps teams and reloads
                                // the map (map defaults to true). The duration is at least 1.
                                int duration = 1;
                                bool stats = false, spawn = false, teams = false, map = true;

                                if (command.HasArguments)
                                {
                                    string[] args = command.argument.ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                                    if (args.Length > 0)
                                    {
                                        if (!int.TryParse(args[0], out duration))
                                        {
                                            duration = 1;
                                        }
                                    }
                                    if (args.Length > 1) { stats = (args[1] == "1" || args[1] == "true"); }
                                    if (args.Length > 2) { spawn = (args[2] == "1" || args[2] == "true"); }
                                    if (args.Length > 3) { teams = (args[3] == "1" || args[3] == "true"); }
                                    if (args.Length > 4) { map = (args[4] == "1" || args[4] == "true"); }

                                    duration = Math.Max(1, duration);
                                }

                                Poem poem = new Poem(true, duration, false);
                                poem.OnStopped = (c) => { RestartRound(stats, spawn, teams, map); };
                                // The restart is delayed through the poem stack, and
                                // endRoundCalled blocks another request until RestartRound clears
                                // it.
                                poemStack.Add(poem, true);
                                endRoundCalled = true;

                                reply = "The round will restart in " + duration.ToString() + " seconds...";
                                // Announced as chat from index 0 with the name "Server".
                                CreateStatsChat(0, "Server", reply, "", Team.Everyone, 0);
                                logger.WriteInfo(reply);
                            }

                            break;


                        case "triggerendmatch":
                        case "forceendmatch":
                        case "endmatch":
                            // The flag is returned by the mode check on the next world tick, which
                            // sets endMatch and starts the end-of-match countdown.
                            endMatchForce = true;
                            reply = "The match has finished! Switching to next map...";
                            break;


                        case "next":
                            // The running server is shut down before LoadMatch starts a new one
                            // with the configured port; the reply stays empty because the admin's
                            // connection is gone.
                            serverMain.Shutdown("Restarting...");
                            logger.WriteInfo("{0} requested the next map.", player.name);
                            logger.WriteInfo("Loading the next map on list...");

                            LoadMatch("", true);
                            break;


                        case "restartmatch":
                        case "restart":
                        case "reload":
                            serverMain.Shutdown("Restarting...");
                            logger.WriteInfo("{0} requested a match restart.", player.name);
                            logger.WriteInfo("Loading the next map on list...");

                            // next false reloads the current rotation entry instead of advancing.
                            LoadMatch("", false);
                            break;


                        case "load":
                        case "map":
                            if (!command.HasArguments)
                            {
                                reply = "You have given me no dice. And by dice, I mean a map.";
                                break;
                            }
                            else
                            {
                                // The lower-cased name has to appear in the list from
                                // CheckAvailableMaps; that list holds file names as found on disk,
                                // with the extension removed.
                                command.argument = command.argument.ToLower();

                                if (!CheckAvailableMaps().Contains(command.argument))
                                {
                                    reply = "That map doesn't exist, dude.";
                                    break;
                                }

                                serverMain.Shutdown("Restarting...");
                                // The whole server loop is blocked for one second between shutdown
                                // and the new load.
                                System.Threading.Thread.Sleep(1000);
                                logger.WriteInfo("{0} requested a new map: {1}", player.name, command.argument);
                                logger.WriteInfo("Loading the requested map...");

                                LoadMatch(command.argument, true);
                                break;
                            }


                        case "rcon":
                            reply = "You are already logged in!";
                            break;


                        default:
                            reply = "What are you trying to accomplish, really...? That's not even a function.";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    logger.WriteWarn("[RCON] {0} triggered an error in the command \"{1}\"... debug below", players[id].name, command.message);
                    logger.WriteWarn(ex.ToString());
                    // The full exception text is sent back to the admin along with the reply.
                    reply = "Your function broke me... you monster.\n" + ex.ToString();
                }
            }

            // Commands that leave the reply empty, such as the reloads, send nothing back.
            if (reply != string.Empty)
            {
                SendRconMessage(incoming.SenderConnection, reply);
            }
        }

        /// <summary>
        /// Reads a chat message from DataStatus.GameChat
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGameChat(long id)
        {
            if (!players.ContainsKey(id))
            {
                return;
            }

            Player player = players[id];
            bool team = incoming.ReadBoolean();
            string msg = incoming.ReadString();
            string type = "All";
            Team receiver = Team.Everyone;

            // Team chat is addressed to the sender's team; the message reaches clients with the
            // next stats send.
            if (team)
            {
                type = "Team";
                receiver = player.team;
            }

            logger.WriteInfo("[{0}] {1}: {2}", (team ? "TEAM" : "ALL"), player.name, msg);
            CreateStatsChat(player.index, player.name, msg, type, receiver);
            api.OnPlayerChat(player, msg);
        }

        /// <summary>
        /// Reads a spawn request from DataStatus.GameSpawn
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGameSpawn(long id)
        {
            // Client spawn requests are ignored in Predator, where spawning happens only through
            // RestartRound, and on maps without spawn entities.
            if (!players.ContainsKey(id) || endMatch || world.entitySpawns.Count == 0 || world.mode == GameMode.Predator)
            {
                return;
            }

            Player player = players[id];

            if (player.team == Team.Spectator)
            {
                return;
            }

            // spawnTime is set by PlayerDeath and counted down in UpdatePlayers; requests arriving
            // before it runs out are dropped.
            if (player.spawnTime > 0)
            {
                return;
            }

            // Both fields are read so the message is consumed; CheckSpawn is then called with
            // spawnByPlayer false and so picks a spawn entity.
            bool spawnByPlayer = incoming.ReadBoolean();
            long spawnByPlayerId = incoming.ReadInt64();

            spawnByPlayer = false;

            if (!CheckSpawn(id, player, spawnByPlayer, spawnByPlayerId))
            {
                return;
            }

            // In BaseAttack each attacker respawn after the first costs one ticket from
            // scoresRound[0]. CheckSpawn has already incremented spawns, so the first spawn makes
            // it 1 and costs nothing. Example: 100 tickets, second spawn leaves 99.
            if (world.mode == GameMode.BaseAttack && player.team == Team.TeamA && player.spawns > 1)
            {
                scoresRound[0] -= 1;
            }

            CreateStatsPlayer(player, id);
            CreateStatsSpawn(player, player.position, ReturnValidGrenades(player));

            api.OnPlayerSpawn(player, player.position);
        }

        /// <summary>
        /// Reads the player's suicide cause from DataStatus.GameSuicide
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGameSuicide(long id)
        {
            if (!players.ContainsKey(id) || endRound || endMatch || !players[id].active)
            {
                return;
            }

            // Only the out-of-bounds cause gets its own text; any other byte is reported as a
            // plain suicide.
            string cause = ((SuicideCause)incoming.ReadByte() == SuicideCause.OutOfBounds) ? "was caught out of bounds" : "committed suicide";

            PlayerDeath(id, id, DeathCause.BySuicide, cause);
            CreateStatsPlayer(players[id], id);
        }

        /// <summary>
        /// Reads a switch message from DataStatus.GameSwitch
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGameSwitch(long id)
        {
            if (!players.ContainsKey(id) || endMatch)
            {
                return;
            }

            Player player = players[id];
            Team team = (Team)incoming.ReadByte();

            // Team values count from 1 for the first team, one above their scoresRound index.
            // Example: with two team scores, a request for team byte 3 is rejected.
            if (team != Team.Spectator && (byte)team > scoresRound.Count)
            {
                return;
            }

            // Limits are skipped when moving to spectator, in Deathmatch and in GunRace with
            // grAll, since those have no competing teams.
            bool limitSwitch = true;

            if (team == Team.Spectator && config.serverSpectator != SpectatorMode.Enabled)
            {
                return;
            }

            if (team == Team.Spectator)
            {
                limitSwitch = false;
            }

            if (world.mode == GameMode.Deathmatch)
            {
                limitSwitch = false;
            }

            if (world.mode == GameMode.GunRace && config.grAll)
            {
                limitSwitch = false;
            }

            if (limitSwitch)
            {
                if (player.switchTime > 0 && !endMatch)
                {
                    logger.WriteInfo("{0} tried to switch to {1}, but it's too soon!", player.name, team);
                    CreateStatsSwitch(player, false, SwitchCause.GameFlood);
                    return;
                }

                // Example: with switchProgress 0.8, switching is refused once the leading score
                // reaches 80% of the limit.
                if (serverMatchProgress >= config.switchProgress)
                {
                    logger.WriteInfo("{0} tried to switch to {1}, but the game is almost ending ({2}%)", player.name, team, (serverMatchProgress * 100));
                    CreateStatsSwitch(player, false, SwitchCause.GameEnding);
                    return;
                }

                // Slot 0 of both lists is a placeholder so a team byte indexes them directly; a
                // team holds at most 4 in SquadDeathmatch and 8 otherwise. Predator allows 8 on
                // TeamA and none on TeamB, so nobody joins the predator side by request.
                byte maxTeamSize = (world.mode == GameMode.SquadDeathmatch) ? (byte)4 : (byte)8;
                List<byte> teamSize = new List<byte>() { 0 };
                List<byte> teamMaxLimit = new List<byte>() { 0 };

                foreach (short score in scoresRound)
                {
                    teamSize.Add(0);
                    teamMaxLimit.Add(maxTeamSize);
                }

                foreach (KeyValuePair<long, Player> _player in players)
                {
                    if (_player.Value.team != Team.Spectator && _player.Value.team != Team.Everyone)
                    {
                        teamSize[(byte)_player.Value.team]++;
                    }
                }

                if (world.mode == GameMode.Predator)
                {
                    teamMaxLimit[(byte)Team.TeamA] = 8;
                    teamMaxLimit[(byte)Team.TeamB] = 0;
                }

                if (teamSize[(byte)team] >= teamMaxLimit[(byte)team])
                {
                    logger.WriteInfo("{0} tried to switch to {1}, but the team is full", player.name, team);
                    CreateStatsSwitch(player, false, SwitchCause.TeamFull);
                    return;
                }

                // With balancing on: if team sizes differ, joining a team larger than the smallest
                // one is refused; if all are equal, a player already on a team may not move.
                // Example: A=3, B=2, a request for A is refused because 3 > 2.
                if (config.optionTeamBalance)
                {
                    byte count = teamSize[1];
                    bool even = true;

                    for (byte t = 1; t < teamSize.Count; t++)
                    {
                        if (teamSize[t] != count)
                        {
                            even = false;

                            if (teamSize[(byte)team] > teamSize[(byte)ReturnCorrectTeam(true)])
                            {
                                logger.WriteInfo("{0} tried to switch to {1}, but it has more players than the smallest team", player.name, team);
                                CreateStatsSwitch(player, false, SwitchCause.TeamHigher);
                                return;
                            }

                            break;
                        }
                    }

                    if (even && player.team != Team.Spectator)
                    {
                        logger.WriteInfo("{0} tried to switch to {1}, but the teams are currently balanced", player.name, team);
                        CreateStatsSwitch(player, false, SwitchCause.AllBalanced);
                        return;
                    }
                }
            }

            // Checked after the limits, so a refused request still logs its reason even when the
            // player asked for their current team.
            if (player.team == team)
            {
                logger.WriteInfo("{0} tried to switch to {1}, but that's already his team", player.name, team);
                return;
            }

            // The cooldown restarts on every successful switch.
            player.switchTime = config.waitSwitch;
            player.team = team;

            logger.WriteInfo("{0} switched to {1}", player.name, team);

            CreateStatsPlayer(player, id);
            CreateStatsSwitch(player, true, SwitchCause.None);

            api.OnPlayerSwitch(player, team);
        }

        /// <summary>
        /// Reads a equip message from DataStatus.GameEquip
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGameEquip(long id)
        {
            if (!players.ContainsKey(id) || endMatch)
            {
                return;
            }

            Player player = players[id];
            byte wPrimary = incoming.ReadByte();
            byte wSecondary = incoming.ReadByte();
            byte grenade = incoming.ReadByte();
            byte skill = incoming.ReadByte();

            // Each choice is validated against its slot and enabled state, falling back to the
            // first enabled entry.
            player.weaponPrimary = ReturnValidWeapon(wPrimary, WeaponSlot.Primary);
            player.weaponSecondary = ReturnValidWeapon(wSecondary, WeaponSlot.Secondary);
            player.grenade = ReturnValidWeapon(grenade, WeaponSlot.Grenade);
            player.skill = ReturnValidSkill(skill);

            CreateStatsPlayer(players[id], id);
            // Forces a stats message on the next Update so other clients see the new loadout
            // without waiting for the stats interval.
            sendStats = true;
        }

        /// <summary>
        /// Reads a player data request from DataStatus.GamePlayer
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadGamePlayer(long id)
        {
            if (!players.ContainsKey(id))
            {
                return;
            }

            // The client asks for a player by one-byte index; unknown indexes get no reply.
            long key = ReturnByIndex(incoming.ReadByte());

            if (!players.ContainsKey(key))
            {
                return;
            }

            Player player = players[key];

            // Same AddKey layout that PlayerAdd broadcasts, but with the final flag false and sent
            // only to the requester.
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.AddKey);
            outgoing.Write(key);
            outgoing.Write(player.index);
            outgoing.Write(player.name);
            outgoing.Write((byte)player.team);
            outgoing.Write(false);

            incoming.SenderConnection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);

            // Stats for every player are queued, so the requester's next stats message carries the
            // full table.
            CreateStatsPlayer(players);
        }

        /// <summary>
        /// Reads a connection request from DataStatus.ConnectHello
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadConnectHello(long id)
        {
            // A repeated hello from a registered client is ignored.
            if (players.ContainsKey(id))
            {
                return;
            }

            NetConnection connection = incoming.SenderConnection;
            // The first string is passed to PlayerAdd as the player's name; the weapon, grenade
            // and skill bytes are the client's loadout choice.
            string level = incoming.ReadString();
            string password = incoming.ReadString();
            string setHash = incoming.ReadString();
            string globalHash = incoming.ReadString();
            string machine = incoming.ReadString();
            byte wPrimary = incoming.ReadByte();
            byte wSecondary = incoming.ReadByte();
            byte grenade = incoming.ReadByte();
            byte skill = incoming.ReadByte();

            // The whitelist is matched against the machine string the client sends.
            if (serverWhitelist)
            {
                if (!whitelist.Contains(machine))
                {
                    connection.Disconnect("You're not on this server's whitelist");
                    return;
                }
            }

            // Exact string match; when no password is configured, the client has to send the same
            // empty value.
            if (password != config.serverPass)
            {
                connection.Disconnect("Wrong password");
                return;
            }

            // Pure mode requires the client's map hash and texture-set hash to equal the server's.
            if (config.optionPure)
            {
                if (setHash != world.hash)
                {
                    connection.Disconnect(string.Format("Your map \"{0}\" is not the same as the server's", world.name));
                    return;
                }

                if (globalHash != world.set.globalHash)
                {
                    connection.Disconnect("Your texture set is not the same as the server's");
                    return;
                }
            }

            // The pending entry is consumed at once by PlayerAdd, which starts the handshake by
            // sending the entities.
            pending.Add(id, connection);
            PlayerAdd(id, 0, level, machine, wPrimary, wSecondary, grenade, skill);
        }

        /// <summary>
        /// Reads the client's confirmation of receiving map entities from DataStatus.ConnectEntities
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadConnectEntities(long id)
        {
            if (!players.ContainsKey(id))
            {
                return;
            }

            // Handshake step: entities confirmed, weapons sent next.
            SendConnectWeapons(players[id].connection);
        }

        /// <summary>
        /// Reads the client's confirmation of receiving weapon stats from DataStatus.ConnectWeapons
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadConnectWeapons(long id)
        {
            if (!players.ContainsKey(id))
            {
                return;
            }

            // Handshake step: weapons confirmed, skills sent next.
            SendConnectSkills(players[id].connection);
        }

        /// <summary>
        /// Reads the client's confirmation of receiving skill stats from DataStatus.ConnectSkills
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadConnectSkills(long id)
        {
            if (!players.ContainsKey(id))
            {
                return;
            }

            // Handshake step: skills confirmed, the player table sent next.
            SendConnectPlayers(players[id].connection);
        }

        /// <summary>
        /// Reads the client's confirmation of receiving other connected players from DataStatus.ConnectPlayers
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadConnectPlayers(long id)
        {
            if (!players.ContainsKey(id))
            {
                return;
            }

            // Handshake step: players confirmed, the ready signal sent next.
            SendConnectReady(players[id].connection);
        }

        /// <summary>
        /// Reads the client's confirmation of having the correct server data
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadConnectReady(long id)
        {
            if (!players.ContainsKey(id) || endMatch)
            {
                return;
            }

            // From now on this client is included in world, stats and broadcast sends.
            players[id].ready = true;

            api.OnPlayerReady(players[id]);

            // Setting the counter to its limit makes the next stats send exceed it and queue the
            // full world state, so the new client receives everything at once.
            worldResetPasses = Consts.GAME_WORLD_PASSES;
        }

        /// <summary>
        /// Reads a missing file confirmation from DataStatus.FileMissing
        /// </summary>
        /// <param name="id">The client's system ID</param>
        private void ReadFileMissing(long id)
        {
            FileStatus status = (FileStatus)incoming.ReadByte();
            string file = incoming.ReadString();
            string strFile = "";

            // A missing map gets the current map file; a missing set file is looked up under the
            // set's folder. Any other status leaves the path empty.
            switch (status)
            {
                case FileStatus.MissingMap: strFile = "Maps/" + world.file; break;
                case FileStatus.MissingSet: strFile = "Sets/" + world.set.name + "/" + file; break;
            }

            // Refused when uploads are off, or when a set file's full path does not start with the
            // set's directory, which keeps names containing ".." from leaving that folder.
            if (!config.optionUpload || (status == FileStatus.MissingSet && !Path.GetFullPath(path + strFile).StartsWith(world.set.path)))
            {
                incoming.SenderConnection.Disconnect("File not found: " + strFile);
                return;
            }

            // The upload runs over later Updates through UpdateSenders.
            FileSender sender = new FileSender(incoming.SenderConnection, path + strFile, strFile);
            senders.Add(sender);
            logger.WriteInfo("Client (ip: {0}:{1}) missing \"" + strFile + "\", sending", incoming.SenderConnection.RemoteEndPoint.Address, incoming.SenderConnection.RemoteEndPoint.Port);
        }

        /// <summary>
        /// Updates the game's world state and self management.
        /// </summary>
        private void UpdateWorld()
        {
            // Example: with a 0.05 second interval and Updates every 0.02 seconds, this fires on
            // every third Update, and elapsedTime then holds about 0.06 seconds.
            if (now >= updateWorldTime)
            {
                // After the match ends, world messages keep going out with frozen timers, but
                // players, entities and scores no longer change.
                if (!endMatch)
                {
                    elapsedMatchTime += elapsedTime;
                    elapsedRoundTime += elapsedTime;

                    UpdatePlayers();
                    UpdateEntities();

                    // Each mode has its own end check; any mode not listed, such as
                    // TeamDeathmatch, SquadDeathmatch or CaptureTheFlag, uses the team score
                    // check.
                    if (world.mode == GameMode.Deathmatch)
                    {
                        endMatch = CheckDeathmatch();
                    }
                    else if (world.mode == GameMode.Domination)
                    {
                        endMatch = CheckDomination();
                    }
                    else if (world.mode == GameMode.BaseAttack)
                    {
                        endMatch = CheckBaseAttack();
                    }
                    else if (world.mode == GameMode.Predator)
                    {
                        endMatch = CheckPredator();
                    }
                    else if (world.mode == GameMode.GunRace)
                    {
                        endMatch = CheckGunRace();
                    }
                    else
                    {
                        endMatch = CheckTeamDeathmatch();
                    }

                    if (endMatch)
                    {
                        api.OnEndMatchTriggered();
                    }
                }

                // Layout: header, tick, match and round timers, six event counts followed by their
                // records, then six entity counts followed by their records; each count is one
                // byte that tells the reader how many records follow.
                outgoing = serverMain.CreateMessage();
                outgoing.Write((byte)ConnectStatus.WorldUpdate);

                outgoing.Write(worldCurrentTick);
                outgoing.Write(elapsedMatchTime);
                outgoing.Write(elapsedRoundTime);

                outgoing.Write((byte)queueWorldPlayers.Count);
                outgoing.Write((byte)queueWorldBullets.Count);
                outgoing.Write((byte)queueWorldSkills.Count);
                outgoing.Write((byte)queueWorldHits.Count);
                outgoing.Write((byte)queueWorldMelees.Count);
                outgoing.Write((byte)queueWorldGrenades.Count);

                if (queueWorldPlayers.Count > 0) WriteWorldPlayers();
                if (queueWorldBullets.Count > 0) WriteWorldBullets();
                if (queueWorldSkills.Count > 0) WriteWorldSkills();
                if (queueWorldHits.Count > 0) WriteWorldHits();
                if (queueWorldMelees.Count > 0) WriteWorldMelees();
                if (queueWorldGrenades.Count > 0) WriteWorldGrenades();

                outgoing.Write((byte)queueWorldLights.Count);
                outgoing.Write((byte)queueWorldStations.Count);
                outgoing.Write((byte)queueWorldSections.Count);
                outgoing.Write((byte)queueWorldCaptures.Count);
                outgoing.Write((byte)queueWorldReactors.Count);
                outgoing.Write((byte)queueWorldFlags.Count);

                if (queueWorldLights.Count > 0) WriteWorldLights();
                if (queueWorldStations.Count > 0) WriteWorldStations();
                if (queueWorldSections.Count > 0) WriteWorldSections();
                if (queueWorldCaptures.Count > 0) WriteWorldCaptures();
                if (queueWorldReactors.Count > 0) WriteWorldReactors();
                if (queueWorldFlags.Count > 0) WriteWorldFlags();

                // Only ready clients receive it. UnreliableSequenced makes Lidgren drop a world
                // message that arrives after a newer one, and the periodic refresh in UpdateStats
                // re-queues state that may have been lost.
                if (players.Count > 0)
                {
                    List<NetConnection> readyPlayers = new List<NetConnection>();

                    foreach (KeyValuePair<long, Player> player in players)
                    {
                        if (player.Value.ready)
                        {
                            readyPlayers.Add(player.Value.connection);
                        }
                    }

                    if (readyPlayers.Count > 0)
                    {
                        serverMain.SendMessage(outgoing, readyPlayers, NetDeliveryMethod.UnreliableSequenced, (int)MessageChannel.UpdateWorld);
                    }
                }

                // The next tick is scheduled from now, not from the previous due time, so a late
                // tick pushes the following ones later instead of catching up.
                updateWorldTime = now + updateWorldRate;
                updateWorldTimeLast = now;

                worldCurrentTick++;
                elapsedTime = 0;
            }
        }

        private void WriteWorldPlayers()
        {
            // Each Write* method serializes its queue into outgoing and clears it, so every queued
            // event goes out once.
            foreach (EventWorldPlayer player in queueWorldPlayers.Values)
            {
                player.Write(outgoing);
            }

            queueWorldPlayers.Clear();
        }

        private void WriteWorldBullets()
        {
            foreach (EventWorldBullet bullet in queueWorldBullets)
            {
                bullet.Write(outgoing);
            }

            queueWorldBullets.Clear();
        }

        private void WriteWorldSkills()
        {
            foreach (EventWorldSkill skill in queueWorldSkills)
            {
                skill.Write(outgoing);
            }

            queueWorldSkills.Clear();
        }

        private void WriteWorldHits()
        {
            foreach (EventWorldHit hit in queueWorldHits)
            {
                hit.Write(outgoing);
            }

            queueWorldHits.Clear();
        }

        private void WriteWorldMelees()
        {
            foreach (EventWorldMelee melee in queueWorldMelees)
            {
                melee.Write(outgoing);
            }

            queueWorldMelees.Clear();
        }

        private void WriteWorldGrenades()
        {
            foreach (EventWorldGrenade grenade in queueWorldGrenades)
            {
                grenade.Write(outgoing);
            }

            queueWorldGrenades.Clear();
        }

        private void WriteWorldLights()
        {
            foreach (EventWorldLight light in queueWorldLights.Values)
            {
                light.Write(outgoing);
            }

            queueWorldLights.Clear();
        }

        private void WriteWorldStations()
        {
            foreach (EventWorldStation station in queueWorldStations.Values)
            {
                station.Write(outgoing);
            }

            queueWorldStations.Clear();
        }

        private void WriteWorldSections()
        {
            foreach (EventWorldSection section in queueWorldSections.Values)
            {
                section.Write(outgoing);
            }

            queueWorldSections.Clear();
        }

        private void WriteWorldCaptures()
        {
            foreach (EventWorldCapture capture in queueWorldCaptures.Values)
            {
                capture.Write(outgoing);
            }

            queueWorldCaptures.Clear();
        }

        private void WriteWorldReactors()
        {
            foreach (EventWorldReactor reactor in queueWorldReactors.Values)
            {
                reactor.Write(outgoing);
            }

            queueWorldReactors.Clear();
        }

        private void WriteWorldFlags()
        {
            foreach (EventWorldFlag flag in queueWorldFlags.Values)
            {
                flag.Write(outgoing);
            }

            queueWorldFlags.Clear();
        }

        /// <summary>
        /// Updates the game's statistics.
        /// </summary>
        private void UpdateStats()
        {
            // A forced send through sendStats also restarts the interval from now.
            if (now >= updateStatsTime || sendStats)
            {
                outgoing = serverMain.CreateMessage();
                outgoing.Write((byte)ConnectStatus.StatsUpdate);

                outgoing.Write(worldCurrentTick);
                outgoing.Write(endRound);
                outgoing.Write(endMatch);
                // Progress goes out as a whole percentage. Example: 0.375 becomes 37.
                outgoing.Write((byte)(serverRoundProgress * 100f));
                outgoing.Write((byte)(serverMatchProgress * 100f));

                // Counts come first, then the round scores, the global scores and the queued
                // records, in the order the client reads them.
                outgoing.Write((byte)scoresRound.Count);
                outgoing.Write((byte)queueStatsPlayers.Count);
                outgoing.Write((byte)queueStatsDeaths.Count);
                outgoing.Write((byte)queueStatsSpawns.Count);
                outgoing.Write((byte)queueStatsSwitches.Count);
                outgoing.Write((byte)queueStatsPickups.Count);
                outgoing.Write((byte)queueStatsScores.Count);
                outgoing.Write((byte)queueStatsChats.Count);
                outgoing.Write((byte)queueStatsModes.Count);

                foreach (short score in scoresRound)
                {
                    outgoing.Write(score);
                }

                if (scoresGlobal != null)
                {
                    foreach (short score in scoresGlobal)
                    {
                        outgoing.Write(score);
                    }
                }

                if (queueStatsPlayers.Count > 0) WriteStatsPlayers();
                if (queueStatsDeaths.Count > 0) WriteStatsDeaths();
                if (queueStatsSpawns.Count > 0) WriteStatsSpawns();
                if (queueStatsSwitches.Count > 0) WriteStatsSwitches();
                if (queueStatsPickups.Count > 0) WriteStatsPickups();
                if (queueStatsScores.Count > 0) WriteStatsScores();
                if (queueStatsChats.Count > 0) WriteStatsChats();
                if (queueStatsModes.Count > 0) WriteStatsModes();

                if (players.Count > 0)
                {
                    List<NetConnection> readyPlayers = new List<NetConnection>();

                    foreach (KeyValuePair<long, Player> player in players)
                    {
                        if (player.Value.ready)
                        {
                            readyPlayers.Add(player.Value.connection);
                        }
                    }

                    if (readyPlayers.Count > 0)
                    {
                        // Stats travel reliably and in order on their own channel, unlike world
                        // messages.
                        serverMain.SendMessage(outgoing, readyPlayers, NetDeliveryMethod.ReliableOrdered, (int)MessageChannel.UpdateStats);
                    }
                }

                updateStatsTime = now + updateStatsRate;
                sendStats = false;
                // A round end raised by RestartRound is reported once and then cleared, unless the
                // match has ended.
                endRound = endMatch;
                // Every Consts.GAME_WORLD_PASSES stats sends, players, stations, sections and the
                // mode's objectives are queued again, so the next world message carries their
                // state even if nothing changed; lights are not part of this refresh.
                worldResetPasses++;

                if (worldResetPasses >= Consts.GAME_WORLD_PASSES)
                {
                    CreateWorldPlayer(players);
                    CreateWorldStation(world.entityStations);
                    CreateWorldSection(world.entitySections);

                    if (world.mode == GameMode.Domination)
                    {
                        CreateWorldCapture(world.entityCaptures);
                    }

                    if (world.mode == GameMode.BaseAttack)
                    {
                        CreateWorldReactor(world.entityReactors);
                    }

                    if (world.mode == GameMode.CaptureTheFlag)
                    {
                        CreateWorldFlag(world.entityFlags);
                    }

                    worldResetPasses = 0;
                }
            }
        }

        private void WriteStatsPlayers()
        {
            foreach (EventStatsPlayer ePlayer in queueStatsPlayers.Values)
            {
                ePlayer.Write(outgoing, world.mode);
            }

            queueStatsPlayers.Clear();
        }

        private void WriteStatsDeaths()
        {
            foreach (EventStatsDeath eDeath in queueStatsDeaths)
            {
                eDeath.Write(outgoing);
            }

            queueStatsDeaths.Clear();
        }

        private void WriteStatsSpawns()
        {
            foreach (EventStatsSpawn eSpawn in queueStatsSpawns)
            {
                eSpawn.Write(outgoing);
            }

            queueStatsSpawns.Clear();
        }

        private void WriteStatsSwitches()
        {
            foreach (EventStatsSwitch eSwitch in queueStatsSwitches)
            {
                eSwitch.Write(outgoing);
            }

            queueStatsSwitches.Clear();
        }

        private void WriteStatsPickups()
        {
            foreach (EventStatsPickup ePickup in queueStatsPickups)
            {
                ePickup.Write(outgoing);
            }

            queueStatsPickups.Clear();
        }

        private void WriteStatsScores()
        {
            foreach (EventStatsScore eScore in queueStatsScores)
            {
                eScore.Write(outgoing);
            }

            queueStatsScores.Clear();
        }

        private void WriteStatsChats()
        {
            foreach (EventStatsChat eChat in queueStatsChats)
            {
                eChat.Write(outgoing);
            }

            queueStatsChats.Clear();
        }

        private void WriteStatsModes()
        {
            foreach (EventStatsMode eMode in queueStatsModes)
            {
                eMode.Write(outgoing);
            }

            queueStatsModes.Clear();
        }

        private void UpdateEndMatch()
        {
            double timeNow = this.timeNow;

            // The first call only sets the deadline. Example: waitEndMatch 10 at time 120 sets it
            // to 130, and the map changes on the first Update after 130.
            if (endMatchTime == -1)
            {
                endMatchTime = timeNow + config.waitEndMatch;

                logger.WriteInfoSuccess("This match is finished!");
                logger.WriteInfoSuccess("Preparing to change map in {0} seconds...", config.waitEndMatch);
                return;
            }

            if (timeNow > endMatchTime)
            {
                // Every client is disconnected before the next map in the rotation loads.
                serverMain.Shutdown("Server is loading a new map, please reconnect");

                logger.WriteSystem("All clients have been disconnected.");
                logger.WriteSystem("Loading the next map on list...");

                LoadMatch("", true);
            }
        }

        private void UpdateSenders()
        {
            if (now >= updateUploadTime)
            {
                // Finished senders are collected and removed after the loop because the list
                // cannot change while it is being enumerated.
                List<FileSender> removeSenders = new List<FileSender>();

                foreach (FileSender sender in senders)
                {
                    if (sender.Send())
                    {
                        removeSenders.Add(sender);
                    }
                }

                foreach (FileSender remove in removeSenders)
                {
                    senders.Remove(remove);
                }

                updateUploadTime = now + updateUploadRate;
            }
        }

        /// <summary>
        /// Updates the Voip state.
        /// </summary>
        private void UpdateVoip()
        {
            if (now >= updateVoipTime)
            {
                if (config.optionVoip)
                {
                    // Each listener gets one message with the buffered audio of every other player
                    // allowed to reach them: teammates only unless optionVoipAll. Example: players
                    // A1, A2 and B1 with team-only voice; A1 receives only A2's chunks.
                    foreach (KeyValuePair<long, Player> player in players)
                    {
                        List<Player> validPlayers = new List<Player>();

                        foreach (Player pl in players.Values)
                        {
                            if (pl == player.Value)
                                continue;

                            if (pl.voipbuffer.Count == 0)
                                continue;

                            if (!config.optionVoipAll && pl.team == player.Value.team ||
                                config.optionVoipAll)
                            {
                                validPlayers.Add(pl);
                            }
                        }

                        if (validPlayers.Count != 0)
                        {
                            outgoing = serverMain.CreateMessage();
                            outgoing.Write((byte)ConnectStatus.VoipUpdate);

                            // Per speaker: index, chunk count, then for each chunk its length,
                            // padding up to a byte boundary, and the raw bytes.
                            outgoing.Write((byte)validPlayers.Count);

                            foreach (Player pl in validPlayers)
                            {
                                outgoing.Write(pl.index);
                                outgoing.Write((byte)pl.voipbuffer.Count);

                                foreach (byte[] buffer in pl.voipbuffer)
                                {
                                    outgoing.Write(buffer.Length);
                                    outgoing.WritePadBits();
                                    outgoing.Write(buffer);
                                }
                            }

                            serverMain.SendMessage(outgoing, player.Value.connection, NetDeliveryMethod.UnreliableSequenced, (int)MessageChannel.UpdateVoip);
                        }
                    }

                    // Buffers are cleared only after every listener has been served, so each chunk
                    // is relayed once per voip tick.
                    foreach (KeyValuePair<long, Player> player in players)
                    {
                        player.Value.voipbuffer.Clear();
                    }
                }

                updateVoipTime = now + updateVoipRate;
            }
        }

        public bool CheckSpawn(long id, Player player, bool spawnByPlayer = false, long spawnByPlayerId = 0)
        {
            Vector2 position;

            // Spectators and players without a real team cannot spawn.
            if (player.team == Team.Spectator || player.team == Team.Everyone)
            {
                return false;
            }

            // Spawning at a teammate's position happens only when the target exists and is on the
            // same team; otherwise a spawn point is chosen.
            if (spawnByPlayer && players.ContainsKey(spawnByPlayerId) && player.team == players[spawnByPlayerId].team)
            {
                position = players[spawnByPlayerId].position;
            }
            else
            {
                // Candidate points are those for the player's team or for everyone.
                List<EntitySpawn> spawns = new List<EntitySpawn>();

                foreach (IEntity entity in world.entities)
                {
                    if (entity is EntitySpawn)
                    {
                        EntitySpawn spawn = (EntitySpawn)entity;

                        if (spawn.team == player.team || spawn.team == Team.Everyone)
                        {
                            spawns.Add(spawn);
                        }
                    }
                }

                if (spawns.Count == 0)
                {
                    logger.WriteWarn("Player {0} tried to spawn, but there are no spawn points for his team", player.name);
                    return false;
                }

                // Shuffled first because only a strictly smaller enemy count replaces the current
                // choice, so among points tied for fewest enemies the first in shuffled order
                // wins. Example: enemy counts [2,0,0] pick one of the two empty points at random.
                spawns = ShuffleList(spawns);

                int spawnIndex = 0, minEnemies = int.MaxValue;

                for (int s = 0; s < spawns.Count; s++)
                {
                    Dictionary<long, Player> spotSpawnNearbyEnemies = new Dictionary<long, Player>();

                    // Enemies are counted from chunk occupancy, counting each player once across
                    // overlapping chunks; SameTeam is false in modes without teams, so there every
                    // other player counts.
                    foreach (WorldChunk chunk in spawns[s].chunks)
                    {
                        foreach (byte index in chunk.players)
                        {
                            long playerID = ReturnByIndex(index);

                            if (playerID != id && players.ContainsKey(playerID))
                            {
                                Player nearbyPlayer = players[playerID];

                                if (!spotSpawnNearbyEnemies.ContainsKey(playerID) && !SameTeam(nearbyPlayer, player))
                                {
                                    spotSpawnNearbyEnemies.Add(playerID, nearbyPlayer);
                                }
                            }
                        }
                    }

                    if (spotSpawnNearbyEnemies.Count < minEnemies)
                    {
                        minEnemies = spotSpawnNearbyEnemies.Count;
                        spawnIndex = s;
                    }
                }

                position = spawns[spawnIndex].position;
            }

            // Spawning restores full health, marks the player active, registers them in their
            // chunk at once, counts the spawn for BaseAttack tickets and clears their damage
            // records.
            player.position = position;
            player.health = player.healthMax;
            player.active = true;
            world.RegisterPlayerInChunk(player);
            player.spawns++;
            player.ResetDamage();
            return true;
        }

        private void CheckBulletHit(long shooterID, Player shooter, byte weapon, byte index, Vector2 position, Vector2 exit)
        {
            // Hits naming an unknown weapon id are ignored.
            if (!weapons.ContainsKey(weapon))
            {
                return;
            }

            Weapon weap = weapons[weapon];
            // A direct hit uses a square of side bulletSize + 8 centred on the impact. Example:
            // bulletSize 4 gives a 12-unit square offset by 6.
            int bulletRadius = weap.bulletSize + 8;
            int bulletOffset = bulletRadius / 2;

            BoundingRect rectCollision = new BoundingRect(position.X - bulletOffset, position.Y - bulletOffset, bulletRadius, bulletRadius);
            BoundingRect rect = rectCollision;

            // Blast weapons test a square of side twice the blast radius; candidates come from
            // chunks under that square grown by 4 units.
            if (weap.blastFire)
            {
                rect = new BoundingRect(position.X - weap.bulletBlastRadius, position.Y - weap.bulletBlastRadius, weap.bulletBlastRadius * 2, weap.bulletBlastRadius * 2);
            }

            HashSet<WorldChunk> chunks = world.ReturnChunks(rect.Inflate(4, 4));
            HashSet<byte> playerIndexes = world.ReturnChunkPlayers(chunks);

            foreach (byte v in playerIndexes)
            {
                long victimID = ReturnByIndex(v);
                Player victim = players[victimID];

                if (!victim.active)
                {
                    continue;
                }

                Skill victimSkill = skills.ContainsKey(victim.skill) ? skills[victim.skill] : null;
                BoundingRect victimBounds = victim.rectF.Inflate(Consts.PLAYER_HITBOX_INFLATE_FACTOR, Consts.PLAYER_HITBOX_INFLATE_FACTOR);

                if (!rect.Intersects(victimBounds))
                {
                    continue;
                }

                // A direct bullet cannot hit its shooter; a blast can.
                if (shooterID == victimID && !weap.blastFire)
                {
                    continue;
                }

                if (victim.usingSkill && victimSkill != null && victimSkill.playerInvincible)
                {
                    continue;
                }

                bool shooterIsVictim = (shooterID == victimID);
                bool sameTeam = SameTeam(shooter, victim);

                // With team damage off, a teammate is skipped by a blast; a direct bullet instead
                // stops processing, so that hit record affects no one.
                if (sameTeam && !config.optionTeamDamage)
                {
                    if (weap.blastFire) { continue; }
                    return;
                }

                // Blast damage depends on the distance from the blast centre to the victim; direct
                // damage depends on the distance from the exit point to the impact.
                short damage = (short)((weap.blastFire) ? CalculatePlayerDamage(weap, victim, rectCollision) : CalculatePlayerDamage(weap, exit, position));

                if (damage < 1)
                {
                    if (weap.blastFire) { continue; }
                    return;
                }

                // damageDone is the health actually removed, so overkill is not counted. Example:
                // health 30 and damage 45 leave 0 health and damageDone 30; score uses 30 while
                // the damage lists record 45.
                float health = MathHelper.Clamp(victim.health - damage, 0, victim.healthMax);
                short damageDone = (short)Math.Round(victim.health - health);

                victim.health = health;

                if (config.optionScoreDamage)
                {
                    // Hitting yourself scores nothing, a teammate costs the damage done, and an
                    // enemy earns it.
                    shooter.score += ((shooterIsVictim) ? 0 : ((sameTeam) ? -damageDone : damageDone));
                }

                CreateWorldHit(shooter.index, victim.index, index, damageDone, true, SameOverlay(victim), victim.position, position);

                // The cast truncates, so any health below 1 counts as a kill. Example: 0.6 health
                // becomes 0.
                if ((int)victim.health <= 0)
                {
                    PlayerDeath
                    (
                        shooterID,
                        victimID,
                        DeathCause.ByWeapon,
                        (shooterIsVictim) ? "failed epically" : weap.nameShort,
                        weapon,
                        sameTeam
                    );
                }

                CreateWorldPlayer(shooter, shooterID);
                CreateStatsPlayer(shooter, shooterID);

                CreateWorldPlayer(victim, victimID);
                CreateStatsPlayer(victim, victimID);

                shooter.damageGiven.Add(new KeyValuePair<long, int>(victimID, damage));
                victim.damageTaken.Add(new KeyValuePair<long, int>(shooterID, damage));

                PredatorRegisterDamage(shooter, victim, damageDone);

                if (!shooterIsVictim)
                {
                    if (sameTeam && config.optionTeamDamageNotify)
                    {
                        CreateStatsChat(0, "Server", shooter.name + " attacked a teammate (" + victim.name + ").", "", Team.Everyone);
                    }
                }

                // A direct bullet affects only the first player it damages; a blast continues to
                // every player in range.
                if (!weap.blastFire)
                {
                    return;
                }
            }
        }

        private void CheckGrenadeHit(long grenaderID, Player grenader, Weapon grenade, Vector2 position)
        {
            // rect is the grenade body and rectBlast its blast area; candidates come from chunks
            // under the blast area grown by 4 units.
            BoundingRect rect = new BoundingRect(position.X - grenade.bulletSize / 2, position.Y - grenade.bulletSize / 2, grenade.bulletSize, grenade.bulletSize);
            BoundingRect rectBlast = new BoundingRect(position.X - grenade.bulletBlastRadius, position.Y - grenade.bulletBlastRadius, grenade.bulletBlastRadius * 2, grenade.bulletBlastRadius * 2);

            HashSet<WorldChunk> chunks = world.ReturnChunks(rectBlast.Inflate(4, 4));
            HashSet<byte> playerIndexes = world.ReturnChunkPlayers(chunks);

            foreach (byte v in playerIndexes)
            {
                long victimID = ReturnByIndex(v);
                Player victim = players[victimID];

                if (!victim.active)
                {
                    continue;
                }

                Skill victimSkill = skills.ContainsKey(victim.skill) ? skills[victim.skill] : null;
                BoundingRect victimBounds = victim.rectF.Inflate(Consts.PLAYER_HITBOX_INFLATE_FACTOR, Consts.PLAYER_HITBOX_INFLATE_FACTOR);

                switch (grenade.gren)
                {
                    case GrenadeType.Fragmentation:
                        if (!rectBlast.Intersects(victimBounds) || victim.usingSkill && victimSkill != null && victimSkill.playerInvincible)
                        {
                            continue;
                        }

                        // SameTeam is false for the thrower, so a fragmentation grenade can damage
                        // the player who threw it.
                        bool grenaderIsVictim = (grenaderID == victimID);
                        bool sameTeam = SameTeam(grenader, victim);

                        if (sameTeam && !config.optionTeamDamage)
                        {
                            continue;
                        }

                        // Damage uses CalculatePlayerDamage with the grenade body as blast centre,
                        // falling off with distance and cut by walls in between.
                        short damage = (short)CalculatePlayerDamage(grenade, victim, rect);

                        if (damage < 1)
                        {
                            continue;
                        }

                        float health = MathHelper.Clamp(victim.health - damage, 0, victim.healthMax);
                        short damageDone = (short)Math.Round(victim.health - health);

                        victim.health = health;

                        if (config.optionScoreDamage)
                        {
                            grenader.score += ((grenaderIsVictim) ? 0 : ((sameTeam) ? -damageDone : damageDone));
                        }

                        CreateWorldHit(grenader.index, victim.index, 0, damageDone, false, SameOverlay(victim), victim.position, position);

                        if ((int)victim.health <= 0)
                        {
                            PlayerDeath
                            (
                                grenaderID,
                                victimID,
                                DeathCause.ByGrenade,
                                (grenaderIsVictim) ? "failed epically" : "FRAG GRENADE",
                                0,
                                sameTeam
                            );
                        }

                        grenader.damageGiven.Add(new KeyValuePair<long, int>(victimID, damage));
                        victim.damageTaken.Add(new KeyValuePair<long, int>(grenaderID, damage));

                        PredatorRegisterDamage(grenader, victim, damageDone);

                        break;

                    case GrenadeType.Flashbang:

                        if (!rectBlast.Intersects(victimBounds))
                        {
                            continue;
                        }

                        // Flash strength falls off linearly with distance. Example: blast radius
                        // 200, distance 50 and bulletInterval 4 give power 0.75, so flashTime and
                        // flashInterval are both 3.
                        float distance = Vector2.Distance(position, victim.position);
                        float flashPower = (grenade.bulletBlastRadius - distance) / grenade.bulletBlastRadius;
                        float flashInterval = grenade.bulletInterval * flashPower;
                        float flashTime = grenade.bulletInterval * flashPower;

                        if (distance > grenade.bulletBlastRadius)
                        {
                            continue;
                        }

                        BoundingRect traceRect = Methods.VectorizeRectangle(position, victim.position);

                        // When Collision.Check reports a hit it has updated position through ref,
                        // and the trace rectangle is rebuilt from that point.
                        if (Collision.Check(world.ReturnRectWalls(world.ReturnChunks(traceRect)), ref position, grenade.bulletSize / 2f))
                        {
                            traceRect = Methods.VectorizeRectangle(position, victim.position);
                        }

                        foreach (Rectangle rectWall in world.ReturnRectWalls(world.ReturnChunks(traceRect.ToRectangle())))
                        {
                            // Each wall crossing the trace takes half the interval off the flash.
                            // Example: one wall turns a 3 second flash into 1.5.
                            if (traceRect.Intersects(rectWall))
                            {
                                flashTime -= flashInterval / 2;
                            }
                        }

                        // Only a stronger flash replaces the one the victim already has.
                        if (victim.flashTime < flashTime)
                        {
                            victim.flashLimit = flashInterval;
                            victim.flashTime = flashTime;
                        }

                        break;
                }

                // Queued after every candidate that was not skipped, so clients receive updated
                // health and flash state for both players.
                CreateWorldPlayer(grenader, grenaderID);
                CreateStatsPlayer(grenader, grenaderID);

                CreateWorldPlayer(victim, victimID);
                CreateStatsPlayer(victim, victimID);
            }
        }

        private void CheckStationHit(long pickerID, Player picker, Vector2 position)
        {
            if (world.entityStations.Count == 0)
            {
                return;
            }

            BoundingRect pickerBounds = picker.rectF.Inflate(Consts.PLAYER_HITBOX_INFLATE_FACTOR, Consts.PLAYER_HITBOX_INFLATE_FACTOR);

            // The position the client reports has to lie within 32 units of the server's position
            // for the picker.
            if (Vector2.Distance(picker.position, position) >= 32)
            {
                return;
            }

            // Only stations in the picker's chunks that currently hold a package are checked,
            // using hit boxes grown on both sides.
            foreach (EntityStation station in world.ReturnChunkStations(picker.chunks))
            {
                if (station.CurrentPackage != EntityStationType.None)
                {
                    BoundingRect rect = BoundingRect.FromRectangle(station.Rectangle).Inflate(Consts.PLAYER_STATION_INFLATE_FACTOR, Consts.PLAYER_STATION_INFLATE_FACTOR);

                    if (pickerBounds.Intersects(rect))
                    {
                        if (station.CurrentPackage == EntityStationType.Random)
                        {
                            // A random package is resolved at pickup time with even odds between
                            // health and ammo.
                            station.CurrentPackage = (random.Next(2) == 1) ? EntityStationType.Health : EntityStationType.Ammo;
                        }

                        // Only health changes server state here; the pickup event below records
                        // which package was taken.
                        if (station.CurrentPackage == EntityStationType.Health)
                        {
                            picker.health = picker.healthMax;
                        }

                        CreateStatsPlayer(picker, pickerID);
                        // The pickup event is queued before the package is cleared, so it carries
                        // the actual package type.
                        CreateStatsPickup(picker, station);

                        station.CurrentPackage = EntityStationType.None;
                        // UpdateStation counts this cooldown down before restocking.
                        station.elapsed = config.stationTime;

                        sendStats = true;
                        CreateWorldStation(station);
                        // One pickup per touch report.
                        return;
                    }
                }
            }
        }

        private void CheckMeleeHit(long kniferID, Player knifer, Vector2 position)
        {
            if (players.Count < 1)
            {
                return;
            }

            bool hit = false;
            // The reach is the attacker's box grown by the melee factor; the victim's box is used
            // without inflation.
            BoundingRect rect = knifer.rectF.Inflate(Consts.PLAYER_MELEE_INFLATE_FACTOR, Consts.PLAYER_MELEE_INFLATE_FACTOR);

            HashSet<WorldChunk> chunks = world.ReturnChunks(rect);
            HashSet<byte> playerIndexes = world.ReturnChunkPlayers(chunks);

            foreach (byte i in playerIndexes)
            {
                if (i == knifer.index)
                {
                    continue;
                }

                long victimID = ReturnByIndex(i);

                Player victim = players[victimID];

                if (!victim.active)
                {
                    continue;
                }

                Skill victimSkill = skills.ContainsKey(victim.skill) ? skills[victim.skill] : null;
                BoundingRect victimBounds = victim.rectF;

                if (!rect.Intersects(victimBounds))
                {
                    continue;
                }

                if (victim.usingSkill && victimSkill != null && victimSkill.playerInvincible)
                {
                    continue;
                }

                bool sameTeam = SameTeam(knifer, victim);

                if (sameTeam && !config.optionTeamDamage)
                {
                    continue;
                }

                float damageMultiplier = 1f;
                float slashAngleMargin = MathHelper.ToRadians(20);

                // When the attacker faces within 20 degrees of the victim's facing, the attacker's
                // box is moved 46 units against its facing direction; if that box still overlaps
                // the victim, damage doubles. Example: damageMelee 50 becomes 100.
                if (knifer.rotation > victim.rotation - slashAngleMargin && knifer.rotation < victim.rotation + slashAngleMargin)
                {
                    BoundingRect knifeFollowThrough = knifer.rectF;
                    knifeFollowThrough.Position -= new Vector2((float)Math.Cos(knifer.rotation), (float)Math.Sin(knifer.rotation)) * 46;

                    if (knifeFollowThrough.Intersects(victimBounds))
                    {
                        damageMultiplier = 2f;
                    }
                }

                short damage = (short)(config.damageMelee * damageMultiplier);
                // As with bullets, score uses the health actually removed and the death check
                // truncates health to an integer.
                float health = MathHelper.Clamp(victim.health - damage, 0, victim.healthMax);
                short damageDone = (short)Math.Round(victim.health - health);

                victim.health = health;

                if (config.optionScoreDamage)
                {
                    knifer.score += (sameTeam) ? -damageDone : damageDone;
                }

                CreateWorldHit(knifer.index, victim.index, 0, damageDone, false, SameOverlay(victim), victim.position, victim.position);

                if ((int)victim.health <= 0)
                {
                    PlayerDeath(kniferID, victimID, DeathCause.ByMelee, "MELEE", 0, sameTeam);
                }

                CreateWorldPlayer(knifer, kniferID);
                CreateStatsPlayer(knifer, kniferID);

                CreateWorldPlayer(victim, victimID);
                CreateStatsPlayer(victim, victimID);

                knifer.damageGiven.Add(new KeyValuePair<long, int>(victimID, damage));
                victim.damageTaken.Add(new KeyValuePair<long, int>(kniferID, damage));

                PredatorRegisterDamage(knifer, victim, damageDone);

                hit = true;
                // A swing affects at most one victim; the melee event records whether anything was
                // hit.
                break;
            }

            CreateWorldMelee(knifer.index, position, hit);
        }

        private float CalculatePlayerDamage(Weapon weapon, Vector2 exit, Vector2 position)
        {
            // Damage is the maximum up to the minimum distance, the minimum beyond the maximum
            // distance, and linear in between. Example: 40 at 100 units or less, 10 at 500 or
            // more: the slope is -0.075, the intercept 47.5, so 300 units gives 25.
            float maxDistance = weapon.bulletDistanceMax;
            float minDistance = weapon.bulletDistanceMin;

            float distance = Vector2.Distance(exit, position);

            if (distance < minDistance)
            {
                return weapon.bulletDamageMax;
            }
            else if (distance > maxDistance)
            {
                return weapon.bulletDamageMin;
            }

            float slope = (weapon.bulletDamageMin - weapon.bulletDamageMax) / (maxDistance - minDistance);
            float yIntercept = weapon.bulletDamageMin - (slope * maxDistance);

            return (slope * distance) + yIntercept;
        }

        private float CalculatePlayerDamage(Weapon weapon, Player victim, BoundingRect rect)
        {
            Vector2 position = rect.Center;

            // The blast centre is moved by Collision.Check against nearby walls before distances
            // are measured.
            Collision.Check(world.ReturnRectWalls(world.ReturnChunks(rect)), ref position, weapon.bulletSize / 2f, 2f);
            rect.Center = position;

            float distance = Vector2.Distance(position, victim.position);
            // Linear falloff from full damage at the centre to zero at the blast radius. Example:
            // 100 damage, radius 200, distance 50 gives 75.
            float damage = weapon.bulletDamageMax - (distance * (weapon.bulletDamageMax / weapon.bulletBlastRadius));

            if (distance > weapon.bulletBlastRadius)
            {
                return 0;
            }

            BoundingRect traceRect = Methods.VectorizeRectangle(position, victim.position);

            foreach (Rectangle rectWall in world.ReturnRectWalls(world.ReturnChunks(traceRect)))
            {
                if (traceRect.Intersects(rectWall))
                {
                    // Any wall crossing the rectangle between blast and victim cuts the damage to
                    // a third, once, however many walls there are. Example: 75 becomes 25.
                    damage /= 3;
                    break;
                }
            }

            return damage;
        }

        private string CheckPlayerDamageList(List<KeyValuePair<long, int>> list, string str)
        {
            Dictionary<long, int> damage = new Dictionary<long, int>();
            Dictionary<long, int> hits = new Dictionary<long, int>();

            // Sorts the caller's list in place, largest hit first, before summing per player.
            list.Sort((x, y) => y.Value.CompareTo(x.Value));

            foreach (KeyValuePair<long, int> listPair in list)
            {
                if (!damage.ContainsKey(listPair.Key))
                {
                    damage.Add(listPair.Key, 0);
                    hits.Add(listPair.Key, 0);
                }

                // Example: [(A,30),(B,20),(A,10)] produces "A = 40 dmg (2 hits)" and "B = 20 dmg
                // (1 hit)"; ids no longer in players are left out.
                damage[listPair.Key] += listPair.Value;
                hits[listPair.Key]++;
            }

            foreach (KeyValuePair<long, int> listPair in damage)
            {
                if (players.ContainsKey(listPair.Key))
                {
                    str += string.Format("\n> {0} = {1} dmg ({2} hit{3})", players[listPair.Key].name, damage[listPair.Key], hits[listPair.Key], (hits[listPair.Key] == 1) ? "" : "s");
                }
            }

            return str;
        }

        private void PlayerDeath(long killer, long victim, DeathCause cause, string causeText = "committed suicide", byte weapon = 0, bool team = false)
        {
            // {0} is the killer, {1} the victim and {2} the cause; a self-kill uses the second
            // form, which leaves out the killer's name.
            const string msgDeathKillerActual = "{0} [{2}] {1}";
            const string msgDeathKillerNoDmg = "{1} {2}";

            string strMsgDeathKiller = msgDeathKillerActual;

            Player playerKiller = players[killer];
            Player playerVictim = players[victim];

            // The victim becomes inactive at zero health, loses the streak and has to wait
            // config.waitSpawn before the next spawn request is accepted.
            playerVictim.health = 0;
            playerVictim.active = false;
            playerVictim.usingSkill = false;
            playerVictim.flashlight = false;
            playerVictim.deaths++;
            playerVictim.streak = 0;
            playerVictim.spawnTime = config.waitSpawn;

            switch (world.mode)
            {
                case GameMode.GunRace:

                    bool empty = false;

                    if (playerKiller != playerVictim && !team)
                    {
                        // The killer's current race weapon is entry level - 1, since levels start
                        // at 1.
                        GunRaceWeapon raceWeapon = config.grWeapons[playerKiller.level - 1];

                        // A melee kill on a melee level advances at once and spares the victim
                        // from losing a level.
                        if (cause == DeathCause.ByMelee && raceWeapon.melee)
                        {
                            playerKiller.level++;
                            playerKiller.levelSub = 0;
                            playerKiller.levelLim = 0;
                            empty = true;
                        }
                        else if (cause == DeathCause.ByWeapon && weapon == raceWeapon.id)
                        {
                            // A kill with the current race weapon counts toward the level's kill
                            // quota. Example: with kills 3 the third such kill moves to the next
                            // entry, which sets the new weapon override and quota; id 0xFF is
                            // announced as "Melee".
                            playerKiller.levelSub++;

                            if (playerKiller.levelSub == playerKiller.levelLim)
                            {
                                playerKiller.level++;
                                raceWeapon = config.grWeapons[playerKiller.level - 1];

                                playerKiller.weaponPrimaryO = raceWeapon.id;
                                playerKiller.levelLim = raceWeapon.kills;
                                playerKiller.levelSub = 0;

                                string nextWeapon = (raceWeapon.id != 0xFF) ? weapons[raceWeapon.id].name : "Melee";
                                CreateStatsChat(0, "Server", "You leveled up to the next weapon:\n" + nextWeapon, "", Team.Everyone, playerKiller.index, true);
                            }
                        }
                    }

                    if (!empty && cause != DeathCause.BySuicide)
                    {
                        // Suicides never cost a level. A self-kill by another cause, any melee
                        // death, or a team kill when grAll is off does; the single & evaluates
                        // both sides but gives the same result as &&.
                        if (killer == victim || cause == DeathCause.ByMelee || !config.grAll & team)
                        {
                            if (playerVictim.levelSub > 0)
                            {
                                playerVictim.levelSub--;
                                CreateStatsChat(0, "Server", "You lost a level.", "", Team.Everyone, playerVictim.index, true);
                            }
                            else if (playerVictim.level > 1)
                            {
                                playerVictim.level = (byte)MathHelper.Clamp(playerVictim.level - 1, 1, config.grWeapons.Count);

                                GunRaceWeapon down = config.grWeapons[playerVictim.level - 1];

                                // Dropping a level leaves the victim one kill short of regaining
                                // it. Example: if the lower weapon needs 2 kills, levelSub becomes
                                // 1.
                                playerVictim.levelSub = (byte)(down.kills - 1);
                                playerVictim.levelLim = down.kills;
                                playerVictim.weaponPrimaryO = down.id;
                                CreateStatsChat(0, "Server", "You lost a level.", "", Team.Everyone, playerVictim.index, true);
                            }
                        }
                    }

                    break;
            }

            // A self-kill changes no score, a team kill subtracts scoreKillTeam, and an enemy kill
            // adds a kill, score and streak and updates the team scores.
            if (killer == victim)
            {
                strMsgDeathKiller = msgDeathKillerNoDmg;
            }
            else if (team)
            {
                playerKiller.score -= config.scoreKillTeam;
            }
            else
            {
                playerKiller.kills++;
                playerKiller.score += config.scoreKill;
                playerKiller.streak++;

                CalculateScores(playerKiller);
            }

            if (killer != victim)
            {
                if (!team)
                {
                    CreateStatsScore(playerKiller, ScoreType.Kill, config.scoreKill);
                }
                else
                {
                    CreateStatsScore(playerKiller, ScoreType.KillFF, config.scoreKillTeam);
                }
            }

            // The death event carries the same spawn wait that was put into spawnTime above.
            CreateStatsDeath(playerKiller, playerVictim, cause, weapon, causeText, config.waitSpawn);
            api.OnPlayerDeath(playerKiller, playerVictim, causeText);
            logger.WriteInfo(strMsgDeathKiller, playerKiller.name, playerVictim.name, causeText);

            sendStats = true;
        }

        private void CalculateScores(Player player)
        {
            // Objective modes take no team score from kills, and Domination counts kills only with
            // optionDomKillsCount.
            switch (world.mode)
            {
                case GameMode.BaseAttack:
                case GameMode.CaptureTheFlag:
                case GameMode.Predator:
                    return;

                case GameMode.Domination:
                    if (!config.optionDomKillsCount)
                        return;
                    break;

                case GameMode.Deathmatch:

                    short topScore = 0;

                    foreach (KeyValuePair<long, Player> pair in players)
                    {
                        if (pair.Value.kills > topScore)
                        {
                            topScore = pair.Value.kills;
                        }
                    }

                    // Deathmatch tracks the highest kill count of any player in the single score
                    // slot, which CheckDeathmatch compares with the limit.
                    scoresRound[0] = topScore;
                    return;

                case GameMode.GunRace:

                    byte topLevel = 0;

                    foreach (KeyValuePair<long, Player> pair in players)
                    {
                        if (pair.Value.level > topLevel)
                        {
                            topLevel = pair.Value.level;
                        }
                    }

                    // GunRace tracks the highest level. With the limit set to the weapon count
                    // plus one, the match ends when someone advances past the last weapon.
                    // Example: 10 race weapons give a limit of 11.
                    scoresRound[0] = topLevel;
                    return;
            }

            // Team scores are indexed by team value minus one. Example: a TeamB kill in
            // TeamDeathmatch raises scoresRound[1].
            scoresRound[(byte)player.team - 1]++;
        }

        private bool CheckDeathmatch()
        {
            // Example: 15 top kills with a limit of 30 gives progress 0.5; reaching 1 ends the
            // match.
            serverRoundProgress = MathHelper.Clamp(scoresRound[0] / serverScoreLimit, 0, 1);
            serverMatchProgress = serverRoundProgress;

            if (serverMatchProgress == 1)
            {
                return true;
            }

            return endMatchForce;
        }

        private bool CheckTeamDeathmatch()
        {
            short highestScore = short.MinValue;

            foreach (short score in scoresRound)
            {
                if (score > highestScore)
                {
                    highestScore = score;
                }
            }

            // Uses the highest team score. Example: [12,20] with a limit of 50 gives 0.4.
            serverRoundProgress = MathHelper.Clamp(highestScore / serverScoreLimit, 0, 1);
            serverMatchProgress = serverRoundProgress;

            if (serverMatchProgress == 1)
            {
                return true;
            }

            return endMatchForce;
        }

        private bool CheckDomination()
        {
            // Every serverScoreSpeed seconds, the team holding more capture points gains the
            // difference. Example: A holds 3 and B holds 1, so A gains 2; equal holdings score
            // nothing.
            elapsedScoreTime += elapsedTime;

            if (elapsedScoreTime >= serverScoreSpeed)
            {
                byte capturedA = 0, capturedB = 0, capturedLead = 0;

                foreach (IEntity entity in world.entities)
                {
                    if (entity is EntityCapture)
                    {
                        EntityCapture capture = (EntityCapture)entity;

                        if (capture.Team == Team.TeamA)
                        {
                            capturedA++;
                        }
                        else if (capture.Team == Team.TeamB)
                        {
                            capturedB++;
                        }
                    }
                }

                capturedLead = (byte)MathHelper.Distance(capturedA, capturedB);

                if (capturedA > capturedB)
                {
                    scoresRound[0] += capturedLead;
                }
                else if (capturedA < capturedB)
                {
                    scoresRound[1] += capturedLead;
                }

                elapsedScoreTime = 0;
            }

            short highestScore = short.MinValue;

            for (int i = 0; i < 2; i++)
            {
                // Both team scores are clamped to between 0 and the limit before progress is
                // measured.
                scoresRound[i] = (short)MathHelper.Clamp(scoresRound[i], 0, serverScoreLimit);

                if (scoresRound[i] > highestScore)
                {
                    highestScore = scoresRound[i];
                }
            }

            serverRoundProgress = MathHelper.Clamp(highestScore / serverScoreLimit, 0, 1);
            serverMatchProgress = serverRoundProgress;

            if (serverMatchProgress == 1)
            {
                return true;
            }

            return endMatchForce;
        }

        private bool CheckBaseAttack()
        {
            // Attacker tickets left and reactors left are each taken as a fraction, and progress
            // grows as the smaller one shrinks. Example: 60 of 100 tickets and 1 of 4 reactors
            // give 1 - 0.25 = 0.75; the match ends when either reaches zero.
            float percA = scoresRound[0] / serverScoreLimit;
            float percB = world.entityReactors.Count > 0 ? scoresRound[1] / (float)world.entityReactors.Count : 1;

            serverRoundProgress = 1 - ((percA < percB) ? percA : percB);
            serverMatchProgress = serverRoundProgress;

            if (serverMatchProgress == 1)
            {
                return true;
            }

            return endMatchForce;
        }

        private bool CheckGunRace()
        {
            serverRoundProgress = MathHelper.Clamp(scoresRound[0] / serverScoreLimit, 0, 1);
            serverMatchProgress = serverRoundProgress;

            if (serverMatchProgress == 1)
            {
                return true;
            }

            return endMatchForce;
        }

        private bool CheckPredator()
        {
            // No checks while a round restart is already scheduled.
            if (endRoundCalled)
            {
                return false;
            }

            // Below the player minimum the round timer is held at its limit and no round logic
            // runs.
            if (players.Count < config.prPlayerLimit)
            {
                elapsedRoundTime = serverRoundTimeLimit;
                return endMatchForce;
            }

            // The first time enough players are present, the match start is announced and a
            // restart with spawning, team switching and a map reload is scheduled.
            if (elapsedRounds < 1)
            {
                CreateStatsMode(GameModeMessage.PredatorMatchStart, config.prMatchTimeStart.ToString(Constants.NumberCulture), true);
                ScheduleEndround(config.prMatchTimeStart, false, true, true, true);
                return endMatchForce;
            }
            else if (elapsedRounds > serverScoreLimit)
            {
                return true;
            }
            else if (elapsedMatchTime >= serverMatchTimeLimit)
            {
                return true;
            }
            else if (elapsedRoundTime >= serverRoundTimeLimit)
            {
                CreateStatsMode(GameModeMessage.PredatorRoundWinA, config.prRoundTimeEnd.ToString(Constants.NumberCulture), true);
                if (elapsedRounds >= serverScoreLimit) return true;
                ScheduleEndround(config.prRoundTimeEnd, false, true, true, true);
                elapsedRoundTime = serverRoundTimeLimit;
                return endMatchForce;
            }
            else
            {
                // A round also ends when one side has no living players; winningTeam is recorded
                // for PredatorSwitchTeams.
                bool houseHasPlayers = false;
                bool predatorHasPlayers = false;

                foreach (KeyValuePair<long, Player> player in players)
                {
                    if (player.Value.team == Team.TeamB && player.Value.active)
                    {
                        predatorHasPlayers = true;
                    }
                    else if (player.Value.team == Team.TeamA && player.Value.active)
                    {
                        houseHasPlayers = true;
                    }
                }

                if (!predatorHasPlayers)
                {
                    winningTeam = Team.TeamA;
                    CreateStatsMode(GameModeMessage.PredatorRoundWinA, config.prRoundTimeEnd.ToString(Constants.NumberCulture), true);
                    if (elapsedRounds >= serverScoreLimit) return true;
                    ScheduleEndround(config.prRoundTimeEnd, false, true, true, true);
                    elapsedRoundTime = serverRoundTimeLimit;
                }
                else if (!houseHasPlayers)
                {
                    winningTeam = Team.TeamB;
                    CreateStatsMode(GameModeMessage.PredatorRoundWinB, config.prRoundTimeEnd.ToString(Constants.NumberCulture), true);
                    if (elapsedRounds >= serverScoreLimit) return true;
                    ScheduleEndround(config.prRoundTimeEnd, false, true, true, true);
                    elapsedRoundTime = serverRoundTimeLimit;
                }
            }

            return endMatchForce;
        }

        private void UpdatePlayers()
        {
            // Chunk occupancy is rebuilt from scratch with active players only, and every chunk
            // query later in this tick relies on it.
            world.ClearChunkPlayers();

            foreach (KeyValuePair<long, Player> player in players)
            {
                if (player.Value.active)
                {
                    world.RegisterPlayerInChunk(player.Value);
                }

                if (player.Value.spawnTime > 0)
                {
                    player.Value.spawnTime -= elapsedTime;
                }

                if (player.Value.switchTime > 0)
                {
                    player.Value.switchTime -= elapsedTime;
                }

                // Only the fractional part is kept once the factor reaches 1. Example: 1.3 becomes
                // 0.3.
                if (player.Value.supplyingFactor >= 1)
                {
                    player.Value.supplyingFactor %= 1;
                }

                // Visibility and speed are reset every tick before skills change them here and
                // sections scale them in UpdateEntities, which runs afterwards.
                player.Value.render = true;
                player.Value.speedFactor = world.mode == GameMode.Predator && player.Value.team == Team.TeamB ? config.prSpeed : player.Value.sprinting ? config.playerSpeedSprint : config.playerSpeedBase;
            }

            foreach (KeyValuePair<long, Player> player in players)
            {
                if (!player.Value.active)
                {
                    // A dead player's flash is cleared once and the change queued.
                    if (player.Value.flashTime > 0)
                    {
                        player.Value.flashTime = 0;
                        CreateWorldPlayer(player.Value, player.Key);
                    }

                    continue;
                }

                // GunRace and the predator use the skill override rather than the player's own
                // choice.
                byte skillIndex = (world.mode == GameMode.GunRace || IsPredator(player.Value)) ? player.Value.skillO : player.Value.skill;

                if (player.Value.usingSkill && skills.ContainsKey(skillIndex))
                {
                    Skill skill = skills[skillIndex];

                    if (skill.usageAoe)
                    {
                        // Area skills affect every active player within the radius, including the
                        // user, or only teammates and the user when usageAoeTeam is set.
                        BoundingRect rect = new BoundingRect(player.Value.position.X - skill.usageRadius, player.Value.position.Y - skill.usageRadius, skill.usageRadius * 2, skill.usageRadius * 2);
                        HashSet<WorldChunk> chunks = world.ReturnChunks(rect);
                        HashSet<byte> playerIndexes = world.ReturnChunkPlayers(chunks);

                        foreach (byte v in playerIndexes)
                        {
                            long victimID = ReturnByIndex(v);
                            Player victim = players[victimID];

                            if (!victim.active)
                            {
                                continue;
                            }

                            BoundingRect victimBounds = victim.rectF.Inflate(Consts.PLAYER_HITBOX_INFLATE_FACTOR, Consts.PLAYER_HITBOX_INFLATE_FACTOR);

                            if (!rect.Intersects(victimBounds))
                            {
                                continue;
                            }

                            bool shooterIsVictim = (player.Key == victimID);
                            bool sameTeam = SameTeam(player.Value, victim);

                            if (skill.usageAoeTeam && !sameTeam && !shooterIsVictim)
                            {
                                continue;
                            }

                            float distance = Vector2.Distance(player.Value.position, victim.position);
                            // Example: radius 100 and distance 25 give proximity 0.75; without
                            // usageAoeProximity every target gets 1.
                            float proximity = (skill.usageRadius - distance) / skill.usageRadius;

                            if (distance > skill.usageRadius)
                            {
                                continue;
                            }

                            if (!skill.usageAoeProximity)
                            {
                                proximity = 1;
                            }

                            if (skill.playerHealing)
                            {
                                // Healing per tick is elapsedTime times the per-second rate times
                                // proximity, capped at max health. Example: 0.05 s × 20 × 0.75
                                // heals 0.75.
                                victim.healingFactor = elapsedTime * skill.playerHealPerSec * proximity;
                                victim.health = Math.Min(victim.health + victim.healingFactor, victim.healthMax);

                                CreateWorldSkill(player.Value.index, v, skillIndex, victim.healingFactor);
                            }

                            if (skill.playerSupplying && weapons.ContainsKey(victim.weapon))
                            {
                                Weapon weapon = weapons[victim.weapon];

                                // The supply factor grows faster for weapons with a short
                                // supplyTime; the value sent is the factor clamped to between 0
                                // and 1.
                                victim.supplyingFactor += elapsedTime * skill.playerSupplyPerSec * (1f / weapon.supplyTime) * proximity;
                                CreateWorldSkill(player.Value.index, v, skillIndex, MathHelper.Clamp(victim.supplyingFactor / 1f, 0, 1));
                            }

                            CreateWorldPlayer(victim, victimID);
                        }
                    }
                    else
                    {
                        // Self skills: invisibility hides the player from rendering and speed
                        // replaces the speed factor set above.
                        if (skill.playerInvisible)
                        {
                            player.Value.render = false;
                        }

                        if (skill.playerSpeed)
                        {
                            player.Value.speedFactor = skill.playerSpeedFactor;
                        }

                        CreateWorldSkill(player.Value.index, player.Value.index, skillIndex, 1f);
                        CreateWorldPlayer(player.Value, player.Key);
                    }
                }

                if (player.Value.flashTime > 0)
                {
                    // The flash counts down each tick, and every change is queued for clients.
                    player.Value.flashTime -= elapsedTime;
                    CreateWorldPlayer(player.Value, player.Key);
                }
            }
        }

        private void UpdateEntities()
        {
            // Entities update in a fixed order: lights, sections, stations, captures, reactors,
            // flags.
            foreach (EntityLight light in world.entityLights)
            {
                UpdateLight(light);
            }

            foreach (EntitySection section in world.entitySections)
            {
                UpdateSection(section);
            }

            foreach (EntityStation station in world.entityStations)
            {
                UpdateStation(station);
            }

            foreach (EntityCapture capture in world.entityCaptures)
            {
                UpdateCapture(capture);
            }

            foreach (EntityReactor reactor in world.entityReactors)
            {
                UpdateReactor(reactor);
            }

            foreach (EntityFlag flag in world.entityFlags)
            {
                UpdateFlag(flag);
            }
        }

        private void UpdateLight(EntityLight light)
        {
            bool update = false;

            if (light.rotate)
            {
                // ReturnFixed scales the per-step speed to the real elapsed time, and inverted
                // lights turn the other way; the angle resets to 0 once it passes 360.
                float rotation = ReturnFixed(light.rotateSpeed * (light.rotateInverted ? -1 : 1), elapsedTime);
                float degrees = light.Angle + rotation;
                light.Angle = (degrees > 360) ? 0 : degrees;

                update = true;
            }

            if (light.blink)
            {
                // Blinking counts down and toggles, then restarts the countdown from blinkSpeed.
                light.blinkElapsed -= elapsedTime;

                if (light.blinkElapsed <= 0)
                {
                    light.Enabled = !light.Enabled;
                    light.blinkElapsed = light.blinkSpeed;

                    update = true;
                }
            }

            if (update)
            {
                CreateWorldLight(light);
            }
        }

        private void UpdateSection(EntitySection section)
        {
            HashSet<long> newPlayers = new HashSet<long>();

            HashSet<byte> playerIndexes = world.ReturnChunkPlayers(section.chunks);

            if (playerIndexes.Count > 0)
            {
                foreach (byte v in playerIndexes)
                {
                    long victimID = ReturnByIndex(v);

                    if (!players.ContainsKey(victimID))
                    {
                        continue;
                    }

                    Player victim = players[victimID];

                    if (!victim.active || !section.Intersects(victim.rectF))
                    {
                        continue;
                    }

                    // speedFactor was reset this tick in UpdatePlayers, so the section multiplier
                    // applies once per tick instead of compounding.
                    if (section.PlayerSpeedModifier != 1f)
                    {
                        victim.speedFactor *= section.PlayerSpeedModifier;
                        CreateWorldPlayer(victim, victimID);
                    }

                    newPlayers.Add(victimID);
                }
            }

            // Two subset checks amount to a set-equality test, so scripts are told only when the
            // set of occupants changes. Example: {1,2} becoming {2,3} fires the event.
            if (!ContainsAll(section.players, newPlayers) || !ContainsAll(newPlayers, section.players))
            {
                api.OnSectionPlayersChanged(section, ReturnPlayers(newPlayers));
            }

            section.players = newPlayers;
        }

        private void UpdateStation(EntityStation station)
        {
            if (station.CurrentPackage == EntityStationType.None)
            {
                // An empty station counts down its cooldown and then restocks according to what it
                // provides; a station that provides neither stays empty and is queued again on
                // every tick.
                if (station.elapsed <= 0)
                {
                    if (station.provideAmmo && station.provideHealth)
                    {
                        station.CurrentPackage = EntityStationType.Random;
                    }
                    else if (station.provideHealth)
                    {
                        station.CurrentPackage = EntityStationType.Health;
                    }
                    else if (station.provideAmmo)
                    {
                        station.CurrentPackage = EntityStationType.Ammo;
                    }

                    CreateWorldStation(station);
                }
                else
                {
                    station.elapsed -= elapsedTime;
                }
            }
        }

        private void UpdateCapture(EntityCapture capture)
        {
            Dictionary<long, Player> teamA = new Dictionary<long, Player>();
            Dictionary<long, Player> teamB = new Dictionary<long, Player>();
            Dictionary<long, Player> result = new Dictionary<long, Player>();

            Team lead = Team.Everyone;
            int leadCount = 0;
            float leadTime = 1f;

            HashSet<byte> playerIndexes = world.ReturnChunkPlayers(capture.chunks);

            if (playerIndexes.Count > 0)
            {
                foreach (byte v in playerIndexes)
                {
                    long playerID = ReturnByIndex(v);

                    if (!players.ContainsKey(playerID))
                    {
                        continue;
                    }

                    Player player = players[playerID];

                    if (!player.active || !capture.Intersects(player.rectF))
                    {
                        continue;
                    }

                    if (player.team == Team.TeamA)
                    {
                        teamA.Add(playerID, player);
                    }
                    else if (player.team == Team.TeamB)
                    {
                        teamB.Add(playerID, player);
                    }
                }

                if (teamA.Count > teamB.Count)
                {
                    lead = Team.TeamA;
                    leadCount = teamA.Count - teamB.Count;
                    result = teamA;
                }
                else if (teamA.Count < teamB.Count)
                {
                    lead = Team.TeamB;
                    leadCount = teamB.Count - teamA.Count;
                    result = teamB;
                }
                else
                {
                    lead = Team.Everyone;
                }

                // The leading team's progress speeds up with its margin. Example: elapsed 0.05, a
                // lead of 3 and a factor of 0.5 give 0.05 + 0.05 × 2 × 0.5 = 0.1.
                leadTime = elapsedTime + ((leadCount > 1) ? (elapsedTime * ((leadCount - 1) * config.domTimePlayerFactor)) : 0f);
            }

            // A contested point with both teams present and equal in number freezes and is not
            // queued; an empty point goes on with lead Everyone so the decay states can run.
            if (lead == Team.Everyone && teamA.Count > 0 && teamB.Count > 0)
            {
                return;
            }

            switch (capture.state)
            {
                // Neutral becomes Capturing for the leading team, remembering who started it.
                case EntityCaptureState.Neutral:
                    if (lead == Team.Everyone)
                    {
                        return;
                    }

                    capture.limit = config.domTimeCapture;
                    capture.elapsed = 0;
                    capture.percentage = 0;

                    capture.actingTeam = lead;
                    capture.currentTeam = lead;
                    capture.activityStartingPlayers = new List<long>(result.Keys);
                    capture.state = EntityCaptureState.Capturing;
                    break;

                // An owned point starts being neutralized from full when another team leads.
                case EntityCaptureState.Captured:
                    if (lead == Team.Everyone)
                    {
                        return;
                    }

                    if (lead != capture.Team)
                    {
                        capture.limit = config.domTimeNeutralize;
                        capture.elapsed = config.domTimeNeutralize;
                        capture.percentage = 100;

                        capture.actingTeam = lead;
                        capture.currentTeam = capture.Team;
                        capture.activityStartingPlayers = new List<long>(result.Keys);
                        capture.state = EntityCaptureState.Neutralizing;
                    }
                    break;

                case EntityCaptureState.Capturing:
                    // Starters who leave lose their starter status; on completion the point
                    // changes owner, remaining starters get the full capture score and the other
                    // players present get the assist score. Example: elapsed 3 of 8 gives 37
                    // percent.
                    if (lead == capture.actingTeam)
                    {
                        capture.elapsed = MathHelper.Clamp(capture.elapsed + leadTime, 0, config.domTimeCapture);
                        capture.percentage = (byte)((capture.elapsed / capture.limit) * 100f);

                        List<long> GaveSupport = new List<long>();

                        foreach (long lPlayer in capture.activityStartingPlayers)
                        {
                            if (result.ContainsKey(lPlayer))
                            {
                                GaveSupport.Add(lPlayer);
                            }
                        }

                        capture.activityStartingPlayers = GaveSupport;

                        if (capture.percentage >= 100)
                        {
                            capture.elapsed = capture.limit;
                            capture.percentage = 100;
                            capture.Team = lead;
                            capture.currentTeam = lead;
                            capture.state = EntityCaptureState.Captured;

                            foreach (KeyValuePair<long, Player> pair in result)
                            {
                                ScoreType scoreType = ScoreType.PointCapturedAssist;
                                short scorePoints = config.domScoreCapturedAssist;

                                if (capture.activityStartingPlayers.Contains(pair.Key))
                                {
                                    scoreType = ScoreType.PointCaptured;
                                    scorePoints = config.domScoreCaptured;
                                }

                                pair.Value.score += scorePoints;
                                CreateStatsScore(pair.Value, scoreType, scorePoints);
                                CreateStatsPlayer(pair.Value, pair.Key);
                            }

                            sendStats = true;
                        }
                    }
                    else
                    {
                        // When the capturing team loses the lead, the capture decays on its own.
                        capture.state = EntityCaptureState.NeutralizingSelf;
                    }
                    break;

                case EntityCaptureState.Neutralizing:
                    // Neutralizing counts down to neutral and scores like capturing; when the
                    // attackers lose the lead, the owner's progress recovers on its own.
                    if (lead == capture.actingTeam)
                    {
                        capture.elapsed = MathHelper.Clamp(capture.elapsed - leadTime, 0, config.domTimeNeutralize);
                        capture.percentage = (byte)((capture.elapsed / capture.limit) * 100f);

                        List<long> GaveSupport = new List<long>();

                        foreach (long lPlayer in capture.activityStartingPlayers)
                        {
                            if (result.ContainsKey(lPlayer))
                            {
                                GaveSupport.Add(lPlayer);
                            }
                        }

                        capture.activityStartingPlayers = GaveSupport;

                        if (capture.percentage <= 0)
                        {
                            capture.elapsed = 0;
                            capture.percentage = 0;
                            capture.Team = Team.Everyone;
                            capture.currentTeam = Team.Everyone;
                            capture.state = EntityCaptureState.Neutral;

                            foreach (KeyValuePair<long, Player> pair in result)
                            {
                                ScoreType scoreType = ScoreType.PointNeutralizedAssist;
                                short scorePoints = config.domScoreNeutralizedAssist;

                                if (capture.activityStartingPlayers.Contains(pair.Key))
                                {
                                    scoreType = ScoreType.PointNeutralized;
                                    scorePoints = config.domScoreNeutralized;
                                }

                                pair.Value.score += scorePoints;
                                CreateStatsScore(pair.Value, scoreType, scorePoints);
                                CreateStatsPlayer(pair.Value, pair.Key);
                            }

                            sendStats = true;
                        }
                    }
                    else
                    {
                        capture.actingTeam = capture.Team;
                        capture.currentTeam = capture.Team;
                        capture.state = EntityCaptureState.CapturingSelf;
                    }
                    break;

                case EntityCaptureState.NeutralizingSelf:
                    if (lead == capture.actingTeam)
                    {
                        capture.currentTeam = lead;
                        capture.state = EntityCaptureState.Capturing;
                    }
                    else
                    {
                        // Self-decay and self-recovery move at plain elapsed time, without the
                        // player-margin speed-up.
                        capture.elapsed -= elapsedTime;
                        capture.percentage = (byte)((capture.elapsed / capture.limit) * 100f);

                        if (capture.percentage <= 0)
                        {
                            capture.elapsed = 0;
                            capture.percentage = 0;
                            capture.Team = Team.Everyone;
                            capture.actingTeam = Team.Everyone;
                            capture.currentTeam = Team.Everyone;
                            capture.state = EntityCaptureState.Neutral;
                        }
                    }
                    break;

                case EntityCaptureState.CapturingSelf:
                    if (lead != Team.Everyone && lead != capture.Team)
                    {
                        capture.actingTeam = lead;
                        capture.currentTeam = capture.Team;
                        capture.state = EntityCaptureState.Neutralizing;
                    }
                    else
                    {
                        capture.elapsed += elapsedTime;
                        capture.percentage = (byte)((capture.elapsed / capture.limit) * 100f);

                        if (capture.percentage >= 100)
                        {
                            capture.elapsed = capture.limit;
                            capture.percentage = 100;
                            capture.actingTeam = capture.Team;
                            capture.currentTeam = capture.Team;
                            capture.state = EntityCaptureState.Captured;
                        }
                    }
                    break;
            }

            CreateWorldCapture(capture);
        }

        private void UpdateReactor(EntityReactor reactor)
        {
            // A blown reactor is final for the rest of the round.
            if (reactor.state == EntityReactorState.Blown)
            {
                return;
            }

            Dictionary<long, Player> teamA = new Dictionary<long, Player>();
            Dictionary<long, Player> teamB = new Dictionary<long, Player>();
            Team lead = Team.Everyone;
            int leadCount = 0;
            float leadTime = 1f;

            HashSet<byte> playerIndexes = world.ReturnChunkPlayers(reactor.chunks);

            if (playerIndexes.Count > 0)
            {
                foreach (byte v in playerIndexes)
                {
                    long playerID = ReturnByIndex(v);

                    if (!players.ContainsKey(playerID))
                    {
                        continue;
                    }

                    Player player = players[playerID];

                    if (!player.active || !reactor.Intersects(player.rectF))
                    {
                        continue;
                    }

                    if (player.team == Team.TeamA)
                    {
                        teamA.Add(playerID, player);
                    }
                    else if (player.team == Team.TeamB)
                    {
                        teamB.Add(playerID, player);
                    }
                }

                if (teamA.Count > teamB.Count)
                {
                    lead = Team.TeamA;
                    leadCount = teamA.Count - teamB.Count;
                }
                else if (teamA.Count < teamB.Count)
                {
                    lead = Team.TeamB;
                    leadCount = teamB.Count - teamA.Count;
                }
                else
                {
                    lead = Team.Everyone;
                }

                leadTime = elapsedTime + ((leadCount > 1) ? (elapsedTime * ((leadCount - 1) * config.batkTimePlayerFactor)) : 0f);
            }

            if (lead == Team.Everyone && teamA.Count > 0 && teamB.Count > 0)
            {
                return;
            }

            switch (reactor.state)
            {
                // Attackers (TeamA) arm a defused reactor, and defenders (TeamB) defuse an armed
                // one.
                case EntityReactorState.Defused:
                    if (lead == Team.TeamA)
                    {
                        reactor.activityLimit = config.batkTimeArm;
                        reactor.activityElapsed = 0f;
                        reactor.activityPercentage = 0;
                        reactor.activityStartingPlayers = new List<long>(teamA.Keys);
                        reactor.state = EntityReactorState.Arming;
                    }
                    break;

                case EntityReactorState.Armed:
                    if (lead == Team.TeamB)
                    {
                        reactor.activityLimit = config.batkTimeDisarm;
                        reactor.activityElapsed = config.batkTimeDisarm;
                        reactor.activityPercentage = 100;
                        reactor.activityStartingPlayers = new List<long>(teamB.Keys);
                        reactor.state = EntityReactorState.Defusing;
                    }
                    else
                    {
                        // While armed and not being defused, the fuse runs; when it expires, the
                        // players who completed the arming score, one reactor is taken off
                        // scoresRound[1] and, with ticket renewal, attacker tickets rise to at
                        // least the limit times the renewal factor. Example: limit 100 and factor
                        // 0.5 give at least 50.
                        reactor.armedElapsed += MathHelper.Clamp(elapsedTime, 0, config.batkTimeExplode);
                        reactor.armedPercentage = (byte)((reactor.armedElapsed / config.batkTimeExplode) * 100f);

                        if (reactor.armedElapsed >= config.batkTimeExplode)
                        {
                            reactor.state = EntityReactorState.Blown;

                            foreach (long pl in reactor.activityPlayers)
                            {
                                if (players.ContainsKey(pl))
                                {
                                    Player player = players[pl];
                                    player.score += config.batkScoreBlown;
                                    CreateStatsScore(player, ScoreType.BaseBlown, config.batkScoreBlown);
                                    CreateStatsPlayer(player, pl);
                                }
                            }

                            scoresRound[1]--;

                            if (reactor.TicketRenewal)
                            {
                                short renewTo = (short)(serverScoreLimit * config.batkTicketRenewalFactor);
                                if (renewTo > scoresRound[0]) { scoresRound[0] = renewTo; }
                            }

                            if (reactor.RunExplodedEvent)
                            {
                                api.OnReactorExploded(reactor);
                            }

                            sendStats = true;
                        }
                    }
                    break;

                case EntityReactorState.Arming:
                    if (lead == Team.TeamA)
                    {
                        reactor.activityElapsed = MathHelper.Clamp(reactor.activityElapsed + leadTime, 0, config.batkTimeArm);
                        reactor.activityPercentage = (byte)((reactor.activityElapsed / reactor.activityLimit) * 100f);

                        List<long> GaveSupport = new List<long>();

                        foreach (long lPlayer in reactor.activityStartingPlayers)
                        {
                            if (teamA.ContainsKey(lPlayer))
                            {
                                GaveSupport.Add(lPlayer);
                            }
                        }

                        reactor.activityStartingPlayers = GaveSupport;

                        if (reactor.activityPercentage >= 100)
                        {
                            // The players present at completion are remembered for the explosion
                            // score.
                            reactor.activityPlayers = new List<long>(teamA.Keys);
                            reactor.activityElapsed = reactor.activityLimit;
                            reactor.activityPercentage = 100;
                            reactor.state = EntityReactorState.Armed;

                            foreach (KeyValuePair<long, Player> pair in teamA)
                            {
                                ScoreType scoreType = ScoreType.BaseArmedAssist;
                                short scorePoints = config.batkScoreArmedAssist;

                                if (reactor.activityStartingPlayers.Contains(pair.Key))
                                {
                                    scoreType = ScoreType.BaseArmed;
                                    scorePoints = config.batkScoreArmed;
                                }

                                pair.Value.score += scorePoints;
                                CreateStatsScore(pair.Value, scoreType, scorePoints);
                                CreateStatsPlayer(pair.Value, pair.Key);
                            }

                            sendStats = true;
                        }
                    }
                    else
                    {
                        // An interrupted arming drops back to Defused; its progress is reset only
                        // when arming starts again.
                        reactor.state = EntityReactorState.Defused;
                    }
                    break;

                case EntityReactorState.Defusing:
                    if (lead == Team.TeamB)
                    {
                        reactor.activityElapsed = MathHelper.Clamp(reactor.activityElapsed - leadTime, 0, config.batkTimeDisarm);
                        reactor.activityPercentage = (byte)((reactor.activityElapsed / reactor.activityLimit) * 100f);

                        List<long> GaveSupport = new List<long>();

                        foreach (long lPlayer in reactor.activityStartingPlayers)
                        {
                            if (teamB.ContainsKey(lPlayer))
                            {
                                GaveSupport.Add(lPlayer);
                            }
                        }

                        reactor.activityStartingPlayers = GaveSupport;

                        if (reactor.activityPercentage <= 0)
                        {
                            reactor.activityElapsed = 0;
                            reactor.activityPercentage = 0;
                            // A finished defuse also resets the fuse, so the next arming starts a
                            // full countdown.
                            reactor.armedElapsed = 0f;
                            reactor.armedPercentage = 0;
                            reactor.state = EntityReactorState.Defused;

                            foreach (KeyValuePair<long, Player> pair in teamB)
                            {
                                ScoreType scoreType = ScoreType.BaseDefusedAssist;
                                short scorePoints = config.batkScoreDefusedAssist;

                                if (reactor.activityStartingPlayers.Contains(pair.Key))
                                {
                                    scoreType = ScoreType.BaseDefused;
                                    scorePoints = config.batkScoreDefused;
                                }

                                pair.Value.score += scorePoints;
                                CreateStatsScore(pair.Value, scoreType, scorePoints);
                                CreateStatsPlayer(pair.Value, pair.Key);
                            }

                            sendStats = true;
                        }
                    }
                    else
                    {
                        // An interrupted defuse returns to Armed, and the fuse resumes from where
                        // it was.
                        reactor.state = EntityReactorState.Armed;
                    }
                    break;
            }

            CreateWorldReactor(reactor);
        }

        private void UpdateFlag(EntityFlag flag)
        {
            HashSet<WorldChunk> chunks = world.ReturnChunks(flag.Rectangle);
            HashSet<byte> playerIndexes = world.ReturnChunkPlayers(chunks);
            Dictionary<long, Player> playersInFlag = ReturnPlayers(playerIndexes);
            bool update = false;

            switch (flag.state)
            {
                // At its base, the first enemy whose box overlaps the base rectangle takes the
                // flag and scores.
                case EntityFlagState.Base:

                    if (playersInFlag.Count > 0)
                    {
                        foreach (KeyValuePair<long, Player> pair in playersInFlag)
                        {
                            if (pair.Value.team == flag.Team)
                            {
                                continue;
                            }

                            if (pair.Value.rectF.Intersects(flag.RectangleBase))
                            {
                                flag.state = EntityFlagState.Player;
                                flag.player = pair.Value.index;
                                flag.position = pair.Value.position;
                                update = true;

                                pair.Value.score += config.ctfScoreFlagTaken;
                                CreateStatsScore(pair.Value, ScoreType.FlagTaken, config.ctfScoreFlagTaken);
                                CreateStatsPlayer(pair.Value, pair.Key);
                                sendStats = true;
                                break;
                            }
                        }
                    }

                    break;

                case EntityFlagState.Player:

                    long playerID = ReturnByIndex(flag.player);

                    // A carrier who left or died drops the flag loose at its last position.
                    if (!players.ContainsKey(playerID))
                    {
                        flag.state = EntityFlagState.Loose;
                        flag.player = 0;
                        update = true;
                    }
                    else
                    {
                        Player player = players[playerID];

                        if (!player.active)
                        {
                            flag.state = EntityFlagState.Loose;
                            flag.player = 0;
                            update = true;
                        }
                        else
                        {
                            // The flag follows its carrier and is queued only when it actually
                            // moved or changed state.
                            if (flag.position != player.position)
                            {
                                update = true;
                            }

                            flag.position = player.position;

                            HashSet<WorldChunk> chunksInFlag = world.ReturnChunks(flag.Rectangle);

                            foreach (EntityFlag otherFlag in world.ReturnChunkFlags(chunksInFlag))
                            {
                                if (flag == otherFlag)
                                {
                                    continue;
                                }

                                if (flag.Team == otherFlag.Team)
                                {
                                    continue;
                                }

                                if (otherFlag.state != EntityFlagState.Base)
                                {
                                    continue;
                                }

                                // Carrying the flag into the base of the other team's flag, while
                                // that flag is at home, captures it: the flag returns to its base,
                                // the carrier scores and their team's slot rises.
                                if (flag.Intersects(otherFlag.RectangleBase))
                                {
                                    flag.state = EntityFlagState.Base;
                                    flag.position = flag.positionBase;
                                    flag.player = 0;

                                    player.score += config.ctfScoreFlagCaptured;
                                    CreateStatsScore(player, ScoreType.FlagCaptured, config.ctfScoreFlagCaptured);
                                    CreateStatsPlayer(player, playerID);
                                    sendStats = true;

                                    scoresRound[(byte)player.team - 1]++;
                                }
                            }
                        }
                    }

                    break;

                case EntityFlagState.Loose:

                    if (playersInFlag.Count > 0)
                    {
                        foreach (KeyValuePair<long, Player> pair in playersInFlag)
                        {
                            if (pair.Value.rectF.Intersects(flag.Rectangle))
                            {
                                // A loose flag touched by its own team goes back to base, and one
                                // touched by an enemy is picked up.
                                if (pair.Value.team == flag.Team)
                                {
                                    flag.state = EntityFlagState.Base;
                                    flag.position = flag.positionBase;
                                    flag.player = 0;

                                    pair.Value.score += config.ctfScoreFlagReturned;
                                    CreateStatsScore(pair.Value, ScoreType.FlagReturned, config.ctfScoreFlagReturned);
                                    CreateStatsPlayer(pair.Value, pair.Key);
                                }
                                else
                                {
                                    flag.state = EntityFlagState.Player;
                                    flag.position = pair.Value.position;
                                    flag.player = pair.Value.index;

                                    pair.Value.score += config.ctfScoreFlagPickedUp;
                                    CreateStatsScore(pair.Value, ScoreType.FlagPickedUp, config.ctfScoreFlagPickedUp);
                                    CreateStatsPlayer(pair.Value, pair.Key);
                                }

                                sendStats = true;
                                update = true;
                                break;
                            }
                        }
                    }

                    break;
            }

            if (update) CreateWorldFlag(flag);
        }

        public void RestartRound(bool stats = false, bool spawn = false, bool teams = false, bool map = true)
        {
            if (endMatch)
            {
                return;
            }

            // endRound is reported by the next stats send; endRoundCalled is cleared so another
            // restart can be scheduled.
            endRound = true;
            endRoundCalled = false;

            logger.WriteSystem("Restarting the round...");

            api.OnEndRoundTriggered();

            if (map)
            {
                // The map reload rebuilds the world and its entities, re-runs the map script and
                // rebinds the script API.
                LoadMap(world.file.Replace(".map", ""));
            }

            // Fresh queues drop every event that was queued before the restart.
            CreateWorldLists();
            CreateStatsLists();

            // The predator is chosen before the damage record is cleared, since the choice reads
            // it.
            if (world.mode == GameMode.Predator)
            {
                PredatorSwitchTeams();
                config.prPredatorDamage.Clear();
            }

            foreach (KeyValuePair<long, Player> pair in players)
            {
                if (stats)
                {
                    pair.Value.ResetStats();
                }

                if (teams && pair.Value.team != Team.Spectator && pair.Value.team != Team.Everyone)
                {
                    if
                    (
                        world.mode != GameMode.Deathmatch &&
                        world.mode != GameMode.Predator &&
                        !(world.mode == GameMode.GunRace && config.grAll)
                    )
                    {
                        // Team rotation: A to B, B to C in SquadDeathmatch or back to A otherwise,
                        // C to D, D to A.
                        switch (pair.Value.team)
                        {
                            case Team.TeamA: pair.Value.team = Team.TeamB; break;
                            case Team.TeamB: pair.Value.team = (world.mode == GameMode.SquadDeathmatch) ? Team.TeamC : Team.TeamA; break;
                            case Team.TeamC: pair.Value.team = Team.TeamD; break;
                            case Team.TeamD: pair.Value.team = Team.TeamA; break;
                        }
                    }
                }

                pair.Value.ResetState(config.waitSpawn, config.waitSwitch);

                if (world.mode == GameMode.GunRace)
                {
                    // A stats reset sends GunRace players back to level 1; either way the weapon
                    // override follows the current level.
                    if (stats)
                    {
                        pair.Value.level = 1;
                        pair.Value.levelSub = 0;
                        pair.Value.levelLim = config.grWeapons[pair.Value.level - 1].kills;
                    }

                    pair.Value.weaponPrimaryO = config.grWeapons[pair.Value.level - 1].id;
                }
                else if (world.mode == GameMode.Predator && pair.Value.team == Team.TeamB)
                {
                    // The predator gets predator health, the first enabled grenade and skill
                    // override 3, the key that LoadMatch gives Skill.Invisibility.
                    pair.Value.healthMax = config.prHealth;
                    pair.Value.grenadeO = ReturnValidWeapon(0, WeaponSlot.Grenade);
                    pair.Value.skillO = 3;
                }

                // Players are spawned when requested; otherwise a "restart" death event is queued
                // for each of them.
                if (spawn)
                {
                    if (CheckSpawn(pair.Key, pair.Value))
                    {
                        CreateStatsSpawn(pair.Value, pair.Value.position, ReturnValidGrenades(pair.Value));
                        api.OnPlayerSpawn(pair.Value, pair.Value.position);
                    }
                }
                else
                {
                    CreateStatsDeath(pair.Value, pair.Value, DeathCause.ByRestart, 0, "restart", config.waitSpawn);
                }
            }

            CreateWorldPlayer(players);
            CreateStatsPlayer(players);

            serverRoundProgress = 0;
            elapsedRoundTime = 0;
            elapsedRounds++;
            winningTeam = Team.Spectator;

            // Round scores reset only when stats do, so otherwise scores carry across rounds.
            if (stats)
            {
                RestartScores();
            }
        }

        private void RestartScores()
        {
            scoresRound = new List<short>();

            if (world.mode == GameMode.Deathmatch)
            {
                // Each mode sets its score limit and its number of score slots.
                serverScoreLimit = config.dmScoreLimit;
                scoresRound.Add(0);
            }
            else if (world.mode == GameMode.TeamDeathmatch)
            {
                serverScoreLimit = config.tdmScoreLimit;
                scoresRound.AddRange(new short[] { 0, 0 });
            }
            else if (world.mode == GameMode.SquadDeathmatch)
            {
                serverScoreLimit = config.sqdmScoreLimit;
                scoresRound.AddRange(new short[] { 0, 0, 0, 0 });
            }
            else if (world.mode == GameMode.Domination)
            {
                serverScoreLimit = config.domScoreLimit;
                serverScoreSpeed = config.domScoreSpeed;
                scoresRound.AddRange(new short[] { 0, 0 });
            }
            else if (world.mode == GameMode.BaseAttack)
            {
                serverScoreLimit = config.batkTickets;
                // BaseAttack slot 0 holds attacker tickets, at least 1, and slot 1 the number of
                // reactors still standing.
                scoresRound.AddRange(new short[] { (short)MathHelper.Clamp(serverScoreLimit, 1, short.MaxValue), (short)world.entityReactors.Count });
            }
            else if (world.mode == GameMode.GunRace)
            {
                config.ReadGunRaceConfig(weapons);
                serverScoreLimit = config.grWeapons.Count + 1;

                // GunRace has two slots unless grAll is set, in which case it has one.
                if (!config.grAll)
                {
                    scoresRound.Add(0);
                }

                scoresRound.Add(0);
            }
            else if (world.mode == GameMode.CaptureTheFlag)
            {
                serverScoreLimit = config.ctfScoreLimit;
                scoresRound.AddRange(new short[] { 0, 0 });
            }
            else if (world.mode == GameMode.Predator)
            {
                serverScoreLimit = config.prRoundLimit;
                serverMatchTimeLimit = config.prMatchTimeLimit;
                serverRoundTimeLimit = config.prRoundTimeLimit;
                scoresRound.AddRange(new short[] { 0, 0 });

                // Predator also fixes the time limits, starts an empty damage record and takes
                // team damage from its own setting.
                config.prPredatorDamage = new Dictionary<long, int>();
                config.optionTeamDamage = config.prTeamDamage;
            }

            // The snapshot is taken together with the reset, so Update sees no delta from zeroing.
            scoresRoundPrev = new List<short>(scoresRound);

            // Global scores are only ever extended with zeros, keeping existing totals. Example:
            // [5] with two round slots becomes [5,0].
            if (scoresRound.Count > scoresGlobal.Count)
            {
                List<short> scoresGlobal2 = new List<short>();

                for (int i = 0; i < scoresRound.Count; i++)
                {
                    scoresGlobal2.Add((scoresGlobal.Count > i) ? scoresGlobal[i] : (short)0);
                }

                scoresGlobal = new List<short>(scoresGlobal2);
            }
        }

        private void RestartApi()
        {
            // The old "sv" binding is removed first, then a new API object for this host is
            // registered under the same name.
            if (scripter.ContainsVariable("sv", true))
            {
                scripter.RemoveVariable("sv");
            }

            api = new ApiMultiplayer(this);
            scripter.AddVariable("sv", api, true);
        }

        private bool IsPredator(Player player)
        {
            return (world.mode == GameMode.Predator && player.team == Team.TeamB);
        }

        private void PredatorSwitchTeams()
        {
            Player nextPredator = null;

            foreach (KeyValuePair<long, Player> pair in players)
            {
                // The current predator is the first TeamB player found.
                if (pair.Value.team == Team.TeamB)
                {
                    nextPredator = pair.Value;
                    break;
                }
            }

            // A predator who won keeps the role.
            if (winningTeam == Team.TeamB && nextPredator != null)
            {
                logger.WriteInfo("Teams not switched: {0} is still the Predator", nextPredator.name);
            }
            else
            {
                // With no predator and no damage record, a random house player becomes the
                // predator.
                if (nextPredator == null && config.prPredatorDamage.Count < 1)
                {
                    List<Player> playersList = new List<Player>(players.Values);
                    playersList = ShuffleList(playersList);

                    foreach (Player player in playersList)
                    {
                        if (player.team == Team.TeamA)
                        {
                            nextPredator = player;
                            nextPredator.team = Team.TeamB;

                            logger.WriteInfo("Teams switched: {0} will be the Predator", nextPredator.name);
                            return;
                        }
                    }
                }

                // Otherwise the house player who did the most damage to the predator becomes the
                // next one, and the previous predator moves to TeamA; the ranking is broadcast
                // first, each line showing the player's accumulated damage.
                if (config.prPredatorDamage.Count > 0)
                {
                    List<KeyValuePair<long, int>> damList = config.prPredatorDamage.ToList();
                    damList.Sort((x, y) => y.Value.CompareTo(x.Value));

                    string damStr = "\n======== PREDATOR PROBABILITY ========";

                    foreach (KeyValuePair<long, int> pair in damList)
                    {
                        if (players.ContainsKey(pair.Key))
                        {
                            damStr += string.Format("\n> {1}% - {0}", players[pair.Key].name, pair.Value);
                        }
                    }

                    SendRconMessage(damStr);

                    foreach (KeyValuePair<long, int> pair in damList)
                    {
                        if (players.ContainsKey(pair.Key))
                        {
                            if (nextPredator != null)
                            {
                                nextPredator.team = Team.TeamA;
                            }

                            nextPredator = players[pair.Key];
                            nextPredator.team = Team.TeamB;

                            logger.WriteInfo("Teams switched: {0} will be the Predator ({1}dmg)", nextPredator.name, pair.Value);
                            return;
                        }
                    }
                }

                if (nextPredator != null)
                {
                    logger.WriteInfo("Teams not switched: {0} is still the Predator", nextPredator.name);
                }
            }
        }

        private void PredatorRegisterDamage(Player hitter, Player victim, int score)
        {
            // Only damage from house players to the predator counts, and none while a restart is
            // pending; it is summed per hitter id.
            if (world.mode == GameMode.Predator && !endRoundCalled && hitter.team == Team.TeamA && victim.team == Team.TeamB)
            {
                if (!config.prPredatorDamage.ContainsKey(hitter.id))
                {
                    config.prPredatorDamage.Add(hitter.id, 0);
                }

                config.prPredatorDamage[hitter.id] += score;
            }
        }

        /// <summary>
        /// Returns the following parameter using the game loop's delta time.
        /// </summary>
        /// <param name="value">the parameter to fix.</param>
        /// <param name="delta">the delta time.</param>
        /// <returns>the fixed parameter.</returns>
        public float ReturnFixed(float value, float delta)
        {
            // Scales a per-step value to the elapsed time. Example: a delta of half of
            // Consts.GAME_STEP halves the value.
            return (value * delta) / Consts.GAME_STEP;
        }

        /// <summary>
        /// Returns the following parameter using the game loop's delta time.
        /// </summary>
        /// <param name="value">the parameter to fix.</param>
        /// <param name="delta">the delta time.</param>
        /// <returns>the fixed parameter.</returns>
        public double ReturnFixed(double value, float delta)
        {
            return (value * delta) / Consts.GAME_STEP;
        }

        /// <summary>
        /// Returns the following parameter using the game loop's delta time.
        /// </summary>
        /// <param name="value">the parameter to fix.</param>
        /// <param name="delta">the delta time.</param>
        /// <returns>the fixed parameter.</returns>
        public Vector2 ReturnFixed(Vector2 value, float delta)
        {
            return (value * delta) / Consts.GAME_STEP;
        }

        /// <summary>
        /// Handles the output of the scripted execution.
        /// </summary>
        /// <param name="write">The execution log.</param>
        public void HandleScriptExecution(string write)
        {
            logger.WriteDebug("{0}{1}", scriptOutput, write);
        }

        /// <summary>
        /// Handles the exceptions happening in the scripted execution.
        /// </summary>
        /// <param name="ex">The exception.</param>
        public void HandleScriptException(Exception ex)
        {
            logger.WriteError("Error in script execution: {0}", ex.Message);
        }

        /// <summary>
        /// Gathers the information of available maps in the server directory.
        /// </summary>
        /// <returns>List of available maps' names.</returns>
        public List<string> CheckAvailableMaps()
        {
            List<string> maps = new List<string>();

            FileInfo[] files = Methods.GetFiles(path + "/Maps/", new string[] { ".map" });

            foreach (FileInfo file in files)
            {
                // Every ".map" in the file name is removed, leaving the name used by LoadMatch and
                // the rcon map command.
                maps.Add(file.Name.Replace(".map", ""));
            }

            return maps;
        }

        /// <summary>
        /// Reads and stores the maps available to load.
        /// </summary>
        /// <returns>true: there is at least one map available.</returns>
        public bool ReadMaps()
        {
            try
            {
                // Lines are appended to the existing list; a missing or unreadable file is
                // swallowed, and the result only tells whether the list now has entries.
                using (FileStream fmaps = new FileStream(path + "maps.cfg", FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader reader = new StreamReader(fmaps))
                    {
                        while (!reader.EndOfStream)
                        {
                            string line = reader.ReadLine();

                            if (line != "")
                            {
                                maps.Add(line.ToLower().Trim());
                            }
                        }
                    }
                }
            }
            catch
            { }

            return maps.Count > 0;
        }

        /// <summary>
        /// Reads the modules.
        /// </summary>
        /// <returns>
        /// true if there are any modules available
        /// </returns>
        private bool ReadModules()
        {
            try
            {
                // The list is rebuilt on each call; scripting is enabled only when at least one
                // .py module exists and optionScripts is on.
                modules = new List<string>();

                FileInfo[] files = Methods.GetFiles(path + "/Modules/", new string[] { ".py" });

                foreach (FileInfo file in files)
                {
                    modules.Add(file.Name);
                }
            }
            catch { }

            return (modules.Count > 0 && config.optionScripts);
        }

        /// <summary>
        /// Reads and stores the whitelisted computers.
        /// </summary>
        /// <returns>true: there is at least one whitelisted computer.</returns>
        private bool ReadWhitelist()
        {
            try
            {
                // Rebuilt on each call, so a missing file leaves the whitelist empty and disabled.
                whitelist = new List<string>();

                using (FileStream fwhitelist = new FileStream(path + "whitelist.cfg", FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader reader = new StreamReader(fwhitelist))
                    {
                        while (!reader.EndOfStream)
                        {
                            string line = reader.ReadLine();

                            if (line != "")
                            {
                                whitelist.Add(line.ToLower().Trim());
                            }
                        }
                    }
                }
            }
            catch
            { }

            return whitelist.Count > 0;
        }

        /// <summary>
        /// Returns the name with the property lenght and no conflicts.
        /// </summary>
        /// <param name="name">The player's intended name.</param>
        /// <returns>A valid name for the player.</returns>
        private string ReturnCorrectName(string name)
        {
            // Names are cut to the limit first, then numbered until unique, case-insensitively.
            // Example: with "bob" and "bob1" taken, "Bob" becomes "Bob1", then "Bob2" within the
            // same pass, and "bob2" is reserved.
            if (name.Length > Consts.NAME_CHAR_LIMIT)
            {
                name = name.Substring(0, Consts.NAME_CHAR_LIMIT);
            }

            int count = 1;
            string conflictName = name;

            while (names.Contains(conflictName.ToLower()))
            {
                foreach (string taken in names)
                {
                    if (taken == conflictName.ToLower())
                    {
                        conflictName = name + count.ToString();
                        count++;
                    }
                }
            }

            names.Add(conflictName.ToLower());
            return conflictName;
        }

        /// <summary>
        /// Returns the lowest player index not in use.
        /// </summary>
        /// <returns></returns>
        private byte ReturnCorrectIndex()
        {
            List<byte> indexes = new List<byte>();

            foreach (KeyValuePair<long, Player> player in players)
            {
                indexes.Add(player.Value.index);
            }

            // Indexes run from 1 to 254 and the lowest free one is taken; 0 is returned only when
            // all are in use.
            for (byte i = 1; i < 0xFF; i++)
            {
                if (!indexes.Contains(i))
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the needed team with less players.
        /// </summary>
        /// <param name="force">if set to <c>true</c>, ignores the automatic team option.</param>
        /// <returns></returns>
        private Team ReturnCorrectTeam(bool force = false)
        {
            // Without automatic teams, new players start as spectators unless the caller forces a
            // choice.
            if (!config.optionTeamAuto && !force)
            {
                return Team.Spectator;
            }

            List<byte> tSize = new List<byte>();
            byte tMinLimit = byte.MaxValue;
            byte tMinIndex = 0;

            foreach (short score in scoresRound)
            {
                tSize.Add(0);
            }

            foreach (KeyValuePair<long, Player> pair in players)
            {
                if (pair.Value.team != Team.Spectator && pair.Value.team != Team.Everyone)
                {
                    tSize[(byte)pair.Value.team - 1]++;
                }
            }

            // Predator fills the house team up to 8, then gives one player the predator team;
            // anyone else spectates.
            if (world.mode == GameMode.Predator)
            {
                if (tSize[0] < 8) return Team.TeamA;
                else if (tSize[1] == 0) return Team.TeamB;
                else return Team.Spectator;
            }

            // Otherwise the smallest team wins, ties going to the lowest team number. Example:
            // sizes [3,2,2,4] give TeamB.
            for (int t = 0; t < tSize.Count; t++)
            {
                if (tSize[t] < tMinLimit)
                {
                    tMinLimit = tSize[t];
                    tMinIndex = (byte)(t + 1);
                }
            }

            return (Team)tMinIndex;
        }

        private bool SameTeam(Player player1, Player player2)
        {
            // A player is never on the same team as themself, and Deathmatch and all-vs-all
            // GunRace have no teammates.
            if (player1 == player2)
            {
                return false;
            }

            if (world.mode == GameMode.Deathmatch)
            {
                return false;
            }

            if (world.mode == GameMode.GunRace && config.grAll)
            {
                return false;
            }

            return (player1.team == player2.team);
        }

        /// <summary>
        /// Checks if we should send overlay event to the client.
        /// </summary>
        /// <param name="player">The player.</param>
        /// <returns></returns>
        private bool SameOverlay(Player player)
        {
            // Overlays are sent when the option is on, except while the victim is using skill
            // override 3.
            return (config.optionOverlays) && (player.skillO != 3 || !player.usingSkill);
        }

        /// <summary>
        /// Schedules the end round function.
        /// </summary>
        /// <param name="duration">The duration.</param>
        /// <param name="stats">if set to <c>true</c> [stats].</param>
        /// <param name="spawn">if set to <c>true</c> [spawn].</param>
        /// <param name="teams">if set to <c>true</c> [teams].</param>
        /// <param name="map">if set to <c>true</c> [map].</param>
        private void ScheduleEndround(float duration, bool stats = false, bool spawn = false, bool teams = false, bool map = true)
        {
            Poem poem = new Poem(true, duration, false);
            // RestartRound runs from the poem's OnRemoved callback, inside poemStack.Update.
            poem.OnRemoved += (c) => { RestartRound(stats, spawn, teams, map); };
            poemStack.Add(poem, true);
            endRoundCalled = true;
        }

        /// <summary>
        /// Returns the player by name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private Player ReturnByName(string name)
        {
            foreach (KeyValuePair<long, Player> player in players)
            {
                if (player.Value.name.ToLower() == name.ToLower())
                {
                    return player.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the system ID by index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        private long ReturnByIndex(byte index)
        {
            // Linear scan; returns 0 when no player has the index, which callers guard with
            // ContainsKey.
            foreach (KeyValuePair<long, Player> player in players)
            {
                if (player.Value.index == index)
                {
                    return player.Key;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the player dictionary by a list of system IDs.
        /// </summary>
        /// <param name="playerIDs">The lsit of system IDs.</param>
        /// <returns></returns>
        private Dictionary<long, Player> ReturnPlayers(ICollection<long> playerIDs)
        {
            Dictionary<long, Player> _players = new Dictionary<long, Player>();

            // Ids or indexes without a current player are skipped.
            foreach (long id in playerIDs)
            {
                if (players.ContainsKey(id))
                {
                    _players.Add(id, players[id]);
                }
            }

            return _players;
        }

        /// <summary>
        /// Returns the player dictionary by a list of indexes.
        /// </summary>
        /// <param name="playerIndexes">The lsit of indexes.</param>
        /// <returns></returns>
        private Dictionary<long, Player> ReturnPlayers(ICollection<byte> playerIndexes)
        {
            Dictionary<long, Player> _players = new Dictionary<long, Player>();

            foreach (byte index in playerIndexes)
            {
                long id = ReturnByIndex(index);

                if (players.ContainsKey(id))
                {
                    _players.Add(id, players[id]);
                }
            }

            return _players;
        }

        private List<T> ShuffleList<T>(List<T> inputList)
        {
            List<T> randomList = new List<T>();
            int randomIndex = 0;

            // Drains the input list by repeated random picks, so the caller's list ends up empty;
            // callers use the returned list.
            while (inputList.Count > 0)
            {
                randomIndex = random.Next(0, inputList.Count);
                randomList.Add(inputList[randomIndex]);
                inputList.RemoveAt(randomIndex);
            }

            return randomList;
        }

        private bool ContainsAll<T>(IEnumerable<T> containingList, IEnumerable<T> lookupList)
        {
            // True when every item of lookupList appears in containingList; duplicates do not
            // matter.
            return !lookupList.Except(containingList).Any();
        }

        /// <summary>
        /// Sends the connection ready event: collection of world entities.
        /// </summary>
        /// <param name="connection">The connection.</param>
        private void SendConnectEntities(NetConnection connection)
        {
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.AddEntities);

            // Each entity is written as its type name and then its record; types without a case
            // here contribute only the name.
            outgoing.Write((short)world.entities.Count);

            foreach (IEntity entity in world.entities)
            {
                outgoing.Write(entity.Type);

                switch (entity.Type)
                {
                    case "Light": (new EventWorldLight((EntityLight)entity)).Write(outgoing); break;
                    case "Section": (new EventWorldSection((EntitySection)entity)).Write(outgoing); break;
                    case "Station": (new EventWorldStation((EntityStation)entity)).Write(outgoing); break;
                    case "Capture": (new EventWorldCapture((EntityCapture)entity)).Write(outgoing); break;
                    case "Reactor": (new EventWorldReactor((EntityReactor)entity)).Write(outgoing); break;
                    case "Flag": (new EventWorldFlag((EntityFlag)entity)).Write(outgoing); break;
                }
            }

            connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);
        }

        /// <summary>
        /// Sends the connection ready event: players states.
        /// </summary>
        /// <param name="connection">The connection.</param>
        private void SendConnectPlayers(NetConnection connection)
        {
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.AddPlayers);

            // Includes the new player, since PlayerAdd adds them before the handshake begins; the
            // player key comes last in each record.
            outgoing.Write((byte)players.Count);

            foreach (KeyValuePair<long, Player> player in players)
            {
                outgoing.Write(player.Value.index);
                outgoing.Write(player.Value.name);
                outgoing.Write(player.Value.active);
                outgoing.Write(player.Value.position);

                outgoing.Write((byte)player.Value.team);
                outgoing.Write(player.Value.level);

                outgoing.Write(player.Value.score);
                outgoing.Write(player.Value.kills);
                outgoing.Write(player.Value.deaths);

                outgoing.Write(player.Value.weaponPrimary);
                outgoing.Write(player.Value.weaponPrimaryO);
                outgoing.Write(player.Value.weaponSecondary);
                outgoing.Write(player.Value.weaponSecondaryO);
                outgoing.Write(player.Value.grenade);
                outgoing.Write(player.Value.grenadeO);
                outgoing.Write(player.Value.skill);
                outgoing.Write(player.Value.skillO);

                outgoing.Write(player.Key);
            }

            outgoing.Write(world.cameraStartPosition);
            outgoing.Write(world.cameraStartZoom);

            connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);
        }

        /// <summary>
        /// Sends the connection ready event: weapons stats.
        /// </summary>
        /// <param name="connection">The connection.</param>
        private void SendConnectWeapons(NetConnection connection)
        {
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.AddWeapons);

            outgoing.Write((short)weapons.Count);

            foreach (KeyValuePair<byte, Weapon> weapon in weapons)
            {
                weapon.Value.WriteStats(outgoing);
            }

            // In GunRace the race table follows: weapon id, kills needed and the melee flag per
            // level.
            bool sendGunRace = (world.mode == GameMode.GunRace);
            outgoing.Write(sendGunRace);

            if (sendGunRace)
            {
                outgoing.Write((byte)config.grWeapons.Count);

                foreach (GunRaceWeapon w in config.grWeapons)
                {
                    outgoing.Write(w.id);
                    outgoing.Write(w.kills);
                    outgoing.Write(w.melee);
                }
            }

            connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);
        }

        /// <summary>
        /// Sends the connection ready event: skill stats.
        /// </summary>
        /// <param name="connection">The connection.</param>
        private void SendConnectSkills(NetConnection connection)
        {
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.AddSkills);

            outgoing.Write((short)skills.Count);

            foreach (KeyValuePair<byte, Skill> skill in skills)
            {
                skill.Value.WriteStats(outgoing);
            }

            connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);
        }

        /// <summary>
        /// Sends the connection ready event: all set.
        /// </summary>
        /// <param name="connection">The connection.</param>
        private void SendConnectReady(NetConnection connection)
        {
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.SetReady);

            connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);
        }

        /// <summary>
        /// Reads the weapon stats config file.
        /// </summary>
        private void ReadWeaponStats()
        {
            Configuration configuration = new Configuration();
            // Reads KEY = value lines; the loop covers keys 0 up to the count, which matches
            // because the weapon table is keyed contiguously from 0.
            configuration.Initialize(path + "weapons.cfg", true, @"([A-Z0-9_]*)[ \t]*=[ \t]*(.+)", @"{0} = {1}");

            for (byte w = 0; w < weapons.Count; w++)
            {
                if (weapons.ContainsKey(w))
                {
                    weapons[w].ReadStats(configuration);
                }
            }
        }

        /// <summary>
        /// Reads the skill stats config file.
        /// </summary>
        private void ReadSkillStats()
        {
            Configuration configuration = new Configuration();
            configuration.Initialize(path + "skills.cfg", true, @"([A-Z0-9_]*)[ \t]*=[ \t]*(.+)", @"{0} = {1}");

            for (byte s = 0; s < skills.Count; s++)
            {
                if (skills.ContainsKey(s))
                {
                    skills[s].ReadStats(configuration);
                }
            }
        }

        /// <summary>
        /// Returns a valid weapon index for the desired slot.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="slot">The slot.</param>
        /// <returns></returns>
        private byte ReturnValidWeapon(byte index, WeaponSlot slot)
        {
            // The requested weapon is kept if it exists, fits the slot and is enabled; otherwise
            // the first enabled weapon for the slot is used, and 0 if none is.
            if (weapons.ContainsKey(index) && weapons[index].slot == slot && weapons[index].enabled)
            {
                return index;
            }

            foreach (KeyValuePair<byte, Weapon> pair in weapons)
            {
                if (pair.Value.slot == slot && pair.Value.enabled)
                {
                    return pair.Key;
                }
            }

            return 0x0;
        }

        /// <summary>
        /// Returns a valid skill index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        private byte ReturnValidSkill(byte index)
        {
            // Same fallback as for weapons; with an empty skill table, as in GunRace, it always
            // gives 0.
            if (skills.ContainsKey(index) && skills[index].enabled)
            {
                return index;
            }

            foreach (KeyValuePair<byte, Skill> pair in skills)
            {
                if (pair.Value.enabled)
                {
                    return pair.Key;
                }
            }

            return 0x0;
        }

        /// <summary>
        /// Returns the grenade amount that the player can carry.
        /// </summary>
        /// <param name="player">The player to consider.</param>
        /// <returns></returns>
        private byte ReturnValidGrenades(Player player)
        {
            // The predator's grenades scale with house players: 1–2 give 2, 3–5 give 4, 6–8 give
            // 6, any other count gives 0; GunRace gives none.
            if (world.mode == GameMode.Predator && player.team == Team.TeamB)
            {
                byte opponents = 0;

                foreach (KeyValuePair<long, Player> pair in players)
                {
                    if (pair.Value != player && pair.Value.team == Team.TeamA)
                    {
                        opponents++;
                    }
                }

                switch (opponents)
                {
                    case 1:
                    case 2:
                        return 2;
                    case 3:
                    case 4:
                    case 5:
                        return 4;
                    case 6:
                    case 7:
                    case 8:
                        return 6;
                    default:
                        return 0;
                }
            }
            else if(world.mode == GameMode.GunRace)
            {
                return 0;
            }

            return config.ReturnGrenadeAmount(weapons[player.grenade].gren);
        }

        /// <summary>
        /// Adds a player to the match.
        /// </summary>
        /// <param name="id">The player system ID.</param>
        /// <param name="user_id">The player internal ID.</param>
        /// <param name="user_name">The player name.</param>
        /// <param name="user_machine">The player MAC address.</param>
        /// <param name="wPrimary">The index of the primary weapon.</param>
        /// <param name="wSecondary">The index of the secondary weapon.</param>
        /// <param name="grenade">The index of the grenade type to carry.</param>
        /// <param name="skill">The index of the skill.</param>
        private void PlayerAdd(long id, long user_id, string user_name, string user_machine, byte wPrimary, byte wSecondary, byte grenade, byte skill)
        {
            NetConnection connection = null;

            // Without a pending connection there is nothing to register.
            if (!pending.ContainsKey(id))
            {
                pending.Remove(id);
                return;
            }

            connection = pending[id];
            pending.Remove(id);

            // Deathmatch puts everyone on TeamA; GunRace forces automatic team choice; otherwise
            // ReturnCorrectTeam decides. The name is reserved and the index chosen while the
            // player is built.
            Player player = new Player(connection)
            {
                id = id,
                uid = user_id,
                machine = user_machine,
                name = ReturnCorrectName(user_name),
                active = false,
                index = ReturnCorrectIndex(),
                team = (world.mode == GameMode.Deathmatch) ? Team.TeamA : ReturnCorrectTeam(world.mode == GameMode.GunRace),
                ip = connection.RemoteEndPoint.Address.ToString(),
                port = connection.RemoteEndPoint.Port,
                weaponPrimary = ReturnValidWeapon(wPrimary, WeaponSlot.Primary),
                weaponSecondary = ReturnValidWeapon(wSecondary, WeaponSlot.Secondary),
                grenade = ReturnValidWeapon(grenade, WeaponSlot.Grenade),
                skill = ReturnValidSkill(skill)
            };

            // Overrides start as the player's own choices; GunRace replaces them with the first
            // race weapon and nothing else.
            player.weaponPrimaryO = player.weaponPrimary;
            player.weaponSecondaryO = player.weaponSecondary;
            player.grenadeO = player.grenade;
            player.skillO = player.skill;

            if (world.mode == GameMode.GunRace)
            {
                GunRaceWeapon data = config.grWeapons[0];
                player.level = 1;
                player.levelSub = 0;
                player.levelLim = data.kills;
                player.weaponPrimaryO = data.id;
                player.weaponSecondaryO = 0;
                player.grenadeO = 0;
                player.skillO = 0;
            }

            // The player is registered before the handshake starts, so the following handshake
            // steps find them in players.
            players.Add(id, player);

            SendConnectEntities(player.connection);

            // Every other client learns the new player's key, index, name and team; the final flag
            // is true here.
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.AddKey);
            outgoing.Write(id);
            outgoing.Write(player.index);
            outgoing.Write(player.name);
            outgoing.Write((byte)player.team);
            outgoing.Write(true);

            serverMain.SendToAll(outgoing, player.connection, NetDeliveryMethod.ReliableOrdered, 0);

            logger.WriteInfoSuccess("New player connected: {0} (ip: {1}:{2})", player.name, player.ip, player.port);
            CreateStatsPlayer(players);
            api.OnPlayerConnect(player);
        }

        /// <summary>
        /// Sends the sever information.
        /// </summary>
        /// <param name="outgoing">The outgoing message.</param>
        private void SendServerInfo(NetOutgoingMessage outgoing)
        {
            // Summary order: version, server name, map name, player count, slots, password flag,
            // region.
            outgoing.Write((short)Constants.Version);
            outgoing.Write(config.serverName);
            outgoing.Write(world.name);
            outgoing.Write(players.Count);
            outgoing.Write(config.serverSlots);
            outgoing.Write(config.serverPass != "");
            outgoing.Write((byte)config.serverRegion);
        }

        /// <summary>
        /// Sends the RCON message.
        /// </summary>
        /// <param name="connection">The destination connection.</param>
        /// <param name="message">The message.</param>
        private void SendRconMessage(NetConnection connection, string message)
        {
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.SendMessage);
            outgoing.Write(message);

            connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);
        }

        /// <summary>
        /// Sends the RCON message to all clients.
        /// </summary>
        /// <param name="message">The message.</param>
        private void SendRconMessage(string message)
        {
            outgoing = serverMain.CreateMessage();
            outgoing.Write((byte)ConnectStatus.SendMessage);
            outgoing.Write(message);

            // Sent only to ready clients; nothing goes out when none are ready.
            List<NetConnection> readyPlayers = new List<NetConnection>();

            foreach (KeyValuePair<long, Player> player in players)
            {
                if (player.Value.ready)
                {
                    readyPlayers.Add(player.Value.connection);
                }
            }

            if (readyPlayers.Count > 0)
            {
                serverMain.SendMessage(outgoing, readyPlayers, NetDeliveryMethod.ReliableOrdered, 0);
            }
        }

        public void CreateWorldLists()
        {
            queueWorldPlayers = new Dictionary<long, EventWorldPlayer>();
            queueWorldLights = new Dictionary<short, EventWorldLight>();
            queueWorldStations = new Dictionary<short, EventWorldStation>();
            queueWorldSections = new Dictionary<short, EventWorldSection>();
            queueWorldCaptures = new Dictionary<short, EventWorldCapture>();
            queueWorldReactors = new Dictionary<short, EventWorldReactor>();
            queueWorldFlags = new Dictionary<short, EventWorldFlag>();
            queueWorldGrenades = new HashSet<EventWorldGrenade>();
            queueWorldBullets = new HashSet<EventWorldBullet>();
            queueWorldSkills = new HashSet<EventWorldSkill>();
            queueWorldMelees = new HashSet<EventWorldMelee>();
            queueWorldHits = new HashSet<EventWorldHit>();
        }

        public void CreateWorldPlayer(Player player, long id)
        {
            // The snapshot copies the player's values at queue time, which is why changes made
            // later in the same tick are queued again.
            queueWorldPlayers[id] = new EventWorldPlayer
            (
                player.index, player.active, player.render, player.usingSkill,
                player.sprinting, player.flashlight, player.health, player.speedFactor,
                player.position, (short)MathHelper.ToDegrees(player.rotation), player.flashAmount
            );
        }

        public void CreateWorldPlayer(Dictionary<long, Player> players)
        {
            foreach (KeyValuePair<long, Player> player in players)
            {
                CreateWorldPlayer(player.Value, player.Key);
            }
        }

        public void CreateWorldLight(EntityLight light)
        {
            // Angle and field of view are rounded to whole degrees.
            queueWorldLights[light.index] = new EventWorldLight(light.index, light.Enabled, (short)Math.Round(light.Angle), (short)Math.Round(light.FOV));
        }

        public void CreateWorldLight(List<EntityLight> lights)
        {
            foreach (EntityLight light in lights)
            {
                CreateWorldLight(light);
            }
        }

        public void CreateWorldStation(EntityStation station)
        {
            queueWorldStations[station.index] = new EventWorldStation(station.index, (byte)station.CurrentPackage);
        }

        public void CreateWorldStation(List<EntityStation> stations)
        {
            foreach (EntityStation station in stations)
            {
                CreateWorldStation(station);
            }
        }

        public void CreateWorldSection(EntitySection section)
        {
            queueWorldSections[section.index] = new EventWorldSection(section.index, section.AllowTeamA, section.AllowTeamB, section.AllowTeamC, section.AllowTeamD);
        }

        public void CreateWorldSection(List<EntitySection> sections)
        {
            foreach (EntitySection section in sections)
            {
                CreateWorldSection(section);
            }
        }

        public void CreateWorldCapture(EntityCapture capture)
        {
            queueWorldCaptures[capture.index] = new EventWorldCapture(capture.index, (byte)capture.state, (byte)capture.Team, (byte)capture.actingTeam, (byte)capture.currentTeam, capture.percentage);
        }

        public void CreateWorldCapture(List<EntityCapture> captures)
        {
            foreach (EntityCapture capture in captures)
            {
                CreateWorldCapture(capture);
            }
        }

        public void CreateWorldReactor(EntityReactor reactor)
        {
            queueWorldReactors[reactor.index] = new EventWorldReactor(reactor.index, (byte)reactor.state, reactor.activityPercentage, reactor.armedPercentage);
        }

        public void CreateWorldReactor(List<EntityReactor> reactors)
        {
            foreach (EntityReactor reactor in reactors)
            {
                CreateWorldReactor(reactor);
            }
        }

        public void CreateWorldFlag(EntityFlag flag)
        {
            queueWorldFlags[flag.index] = new EventWorldFlag(flag.index, (byte)flag.state, flag.player, flag.position);
        }

        public void CreateWorldFlag(List<EntityFlag> flags)
        {
            foreach (EntityFlag flag in flags)
            {
                CreateWorldFlag(flag);
            }
        }

        public void CreateWorldBullet(byte player, byte weapon, byte index, Vector2 position, short degrees)
        {
            // Shots, grenades, melee swings, skill effects and hits are one-off events added to
            // sets, unlike the keyed state snapshots.
            queueWorldBullets.Add(new EventWorldBullet(player, weapon, index, position, degrees));
        }

        public void CreateWorldGrenade(byte player, Vector2 exit, byte type, short degrees)
        {
            queueWorldGrenades.Add(new EventWorldGrenade(player, type, exit, degrees));
        }

        public void CreateWorldMelee(byte player, Vector2 position, bool hit)
        {
            queueWorldMelees.Add(new EventWorldMelee(player, position, hit));
        }

        public void CreateWorldSkill(byte hitter, byte victim, byte skill, float factor)
        {
            queueWorldSkills.Add(new EventWorldSkill(hitter, victim, skill, factor));
        }

        public void CreateWorldHit(byte shooter, byte victim, byte bullet, short damage, bool remove, bool overlay, Vector2 position, Vector2 impact)
        {
            queueWorldHits.Add(new EventWorldHit(shooter, victim, bullet, damage, remove, overlay, position, impact));
        }

        public void CreateStatsLists()
        {
            queueStatsPlayers = new Dictionary<long, EventStatsPlayer>();
            queueStatsSwitches = new HashSet<EventStatsSwitch>();
            queueStatsPickups = new HashSet<EventStatsPickup>();
            queueStatsDeaths = new HashSet<EventStatsDeath>();
            queueStatsSpawns = new HashSet<EventStatsSpawn>();
            queueStatsScores = new HashSet<EventStatsScore>();
            queueStatsChats = new HashSet<EventStatsChat>();
            queueStatsModes = new HashSet<EventStatsMode>();
        }

        public void CreateStatsPlayer(Player player, long id)
        {
            // Round-trip time is converted from seconds to milliseconds and clamped to 0–999.
            // Example: 0.0425 seconds becomes 43.
            queueStatsPlayers[id] = new EventStatsPlayer
            (
                player.index, (byte)player.team, player.level, player.levelSub, player.levelLim,
                player.weaponPrimary, player.weaponPrimaryO, player.weaponSecondary,
                player.weaponSecondaryO, player.grenade, player.grenadeO, player.skill,
                player.skillO, player.score, player.kills, player.deaths, (short)MathHelper.Clamp((float)Math.Round(player.connection.AverageRoundtripTime * 1000), 0, 999)
            );
        }

        public void CreateStatsPlayer(Dictionary<long, Player> players)
        {
            foreach (KeyValuePair<long, Player> pair in players)
            {
                CreateStatsPlayer(pair.Value, pair.Key);
            }
        }

        public void CreateStatsSwitch(Player player, bool switched, SwitchCause cause)
        {
            queueStatsSwitches.Add(new EventStatsSwitch(player.index, (byte)cause, switched));
        }

        public void CreateStatsPickup(Player player, EntityStation station)
        {
            queueStatsPickups.Add(new EventStatsPickup(player.index, (byte)station.CurrentPackage));
        }

        public void CreateStatsDeath(Player killer, Player victim, DeathCause cause, byte weapon, string causeText, short wait)
        {
            queueStatsDeaths.Add(new EventStatsDeath(killer.index, victim.index, weapon, (byte)cause, causeText, wait));
        }

        public void CreateStatsSpawn(Player player, Vector2 position, byte grenades)
        {
            queueStatsSpawns.Add(new EventStatsSpawn(player.index, grenades, position, player.healthMax));
        }

        public void CreateStatsScore(Player player, ScoreType type, short amount)
        {
            queueStatsScores.Add(new EventStatsScore(player.index, (byte)type, amount));
        }

        public void CreateStatsChat(byte index, string name, string message, string receiver, Team team, byte pvt = 0, bool system = false)
        {
            // Team and private index are sent as bytes; the system flag marks the server
            // announcements sent from PlayerDeath.
            queueStatsChats.Add(new EventStatsChat(index, name, message, receiver, (byte)team, pvt, system));
        }

        public void CreateStatsMode(GameModeMessage message, string aux = "", bool all = true, bool team = false, byte index = 0)
        {
            queueStatsModes.Add(new EventStatsMode((byte)message, aux, all, team, index));
        }
    }
}
