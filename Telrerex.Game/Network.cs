/*
 * Runs the client side of the game's Lidgren connection. Update drains every waiting message each
 * frame, reads the leading DataStatus byte of data messages and raises the matching event. The
 * Read methods and PlayerConnected parse the rest of that same shared incoming message, so they
 * only work while Update is handling it, before it is recycled. Send methods each build one
 * message that starts with a DataStatus byte. Shots, hits and melee or grenade requests are queued
 * and flushed together in a world packet at most rateWorld times a second, and other players live
 * in the players dictionary keyed by server index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Krypton.Lights;
using Lidgren.Network;
using Lidgren.Network.Xna;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Game.Core;
using Telrerex.Engine;
using Telrerex.Engine.Server;
using Telrerex.Engine.Variables;

namespace Telrerex.Game
{
    internal class Network
    {
        // Objects.
        private Manager manager;

        // Variables.
        public int serverPort = 27100;
        public NetPeerConfiguration clientConfig;
        /// <summary>
        /// The message currently being handled in Update; after Recycle it goes back to Lidgren's
        /// pool and must not be read.
        /// </summary>
        public NetIncomingMessage incoming;
        /// <summary>
        /// Reused by every Send method, so each send overwrites the previous reference.
        /// </summary>
        public NetOutgoingMessage outgoing;
        public NetClient clientMain;

        // Server variables.
        public bool serverPassReq;
        public string serverName;
        public string serverPass;
        public string serverMap;
        public string serverIP;
        public string playerName;
        public long playerID;
        public byte playerIndex = 0;             // Index of the client's player on the server.
        public byte bulletIndex = 0;             // Index of the bullet for the client's player.
        public short endmatchWait;               // How long the server waits before switching maps.
        public bool voip;                        // Whether VOIP is enabled.
        public bool voipAll;                     // Whether all players hear VOIP regardless of team.
        public bool killcam;                     // Whether the spectator view of a player can be changed after they die.
        public bool minimap;                     // Whether the minimap is available in-game.
        public bool overlays;                    // Whether player overlays are visible.
        public bool gunRaceAll;
        public SpectatorMode spectator;          // How this server allows spectating.
        public Vector2 cameraPosition;           // Position of camera (spectating) dictated by server. 
        public float cameraZoom;                 // Camera zoom dictated by server.
        public float scoreLimit;                 // Score limit for the map.
        public float matchTimeElapsed;           // Match time.
        public float matchTimeLimit;             // Match time limit.
        public float roundTimeElapsed;           // Round time.
        public float roundTimeLimit;             // Round time limit.
        public float rateWorld;                  // Server rate for world updates.
        public float rateStats;                  // Server rate for scoreboard updates.
        public float rateVoip;                   // Server rate for VOIP updates.
        public List<GunRaceWeapon> gunRaceWeapons;   // List of server gunrace weapons.
        public FileReceiver fileReceiver;        // Transferring a file.

        // Objects.
        public Dictionary<byte, Player> players;
        /// <summary>
        /// Pending world-packet items; because these are hash sets, adding the same bullet or
        /// grenade, or an equal station position, twice sends it only once. SendWorldData writes
        /// and clears them all.
        /// </summary>
        public HashSet<Bullet> queueBullets;
        public HashSet<Bullet> queueBulletsHit;
        public HashSet<Vector2> queueStationHit;
        public HashSet<Grenade> queueGrenadesHit;

        // Flags.
        public bool meleeRequestSent = false;
        public bool spawnRequestSent = false;
        public bool switchRequestSent = false;
        public bool grenadeRequestSent = false;

        // Network data sending timers.
        public float lastWorldPacket = 0f;
        public float lastStatsPacket = 0f;

        /// <summary>
        /// Update invokes these events without a null check, so each DataStatus that can arrive
        /// needs a subscriber attached first.
        /// </summary>
        public event Action OnGameWorld;
        public event Action OnGameStats;
        public event Action OnGameVoip;

        public event Action OnGameRcon;

        public event Action OnConnectHello;
        public event Action OnConnectEntities;
        public event Action OnConnectPlayers;
        public event Action OnConnectWeapons;
        public event Action OnConnectSkills;
        public event Action OnConnectReady;

        public event Action OnFileHeader;
        public event Action OnFileBytes;

        public event Action OnStatusConnected;
        public event Action OnStatusDisconnected;
        public event Action OnServerDisconnect;
        
        // Timers.
        public float sendMovementNext = 0f;

        // -- Core methods. --
        public Network(Manager manager)
        {
            this.manager = manager;

            playerID = 0;
            playerIndex = 0;
            bulletIndex = 0;

            players = new Dictionary<byte, Player>();
            queueBullets = new HashSet<Bullet>();
            queueBulletsHit = new HashSet<Bullet>();
            queueStationHit = new HashSet<Vector2>();
            queueGrenadesHit = new HashSet<Grenade>();

            // Lidgren only connects peers with the same application identifier, so client and
            // server must share Constants.Version.
            clientConfig = new NetPeerConfiguration("Telrerex_v" + Constants.Version);
            clientMain = new NetClient(clientConfig);
            // The client is started here because Lidgren requires Start before Connect.
            clientMain.Start();
        }

        // -- Methods. --
        public void Connect()
        {
            // Lidgren connects in the background; the outcome comes back as StatusChanged messages
            // read in Update.
            clientMain.Connect(serverIP, serverPort);
        }
        public void Disconnect(string reason)
        {
            clientMain.Disconnect(reason);
        }

        // Update.
        public void Update()
        {
            lastWorldPacket += Globals.Delta;
            lastStatsPacket += Globals.Delta;

            // Reads until the queue is empty, so every message received since the last frame is
            // handled in this call.
            while ((incoming = clientMain.ReadMessage()) != null)
            {
                switch (incoming.MessageType)
                {
                    case NetIncomingMessageType.Data:
                        DataStatus dataType = DataStatus.Unknown;
                        // A data message too short to hold its type byte makes ReadByte throw and
                        // is skipped.
                        try
                        {
                            dataType = (DataStatus)incoming.ReadByte();
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // Bytes that are not one of the listed DataStatus values fall to the
                        // default case and are only logged.
                        switch (dataType)
                        {
                            case DataStatus.GameWorld:
                                // Resetting the age on receipt lets lastWorldPacket measure the
                                // gap since the last world update.
                                lastWorldPacket = 0f;
                                OnGameWorld();
                                break;

                            case DataStatus.GameStats:
                                lastStatsPacket = 0f;
                                OnGameStats();
                                break;

                            case DataStatus.GameVoip:
                                OnGameVoip();
                                break;

                            case DataStatus.GameRcon:
                                OnGameRcon();
                                break;


                            case DataStatus.ConnectHello:
                                OnConnectHello();
                                break;

                            case DataStatus.ConnectEntities:
                                OnConnectEntities();
                                break;

                            case DataStatus.ConnectPlayers:
                                OnConnectPlayers();
                                break;

                            case DataStatus.ConnectWeapons:
                                OnConnectWeapons();
                                break;

                            case DataStatus.ConnectSkills:
                                OnConnectSkills();
                                break;

                            case DataStatus.ConnectReady:
                                OnConnectReady();
                                break;


                            case DataStatus.FileHeader:
                                OnFileHeader();
                                break;

                            case DataStatus.FileBytes:
                                OnFileBytes();
                                break;

                            case DataStatus.StatusConnected:
                                OnStatusConnected();
                                break;

                            case DataStatus.StatusDisconnected:
                                OnStatusDisconnected();
                                break;

                            default:
                                manager.Console.Write(string.Format("Received unknown game data type: {0}", dataType), ManagerConsole.COLOR_DEBUG);
                                break;
                        }
                        break;

                    case NetIncomingMessageType.StatusChanged:
                        // For status messages Lidgren puts the new NetConnectionStatus first; only
                        // Disconnected is acted on.
                        switch ((NetConnectionStatus)incoming.ReadByte())
                        {
                            case NetConnectionStatus.Disconnected:
                                OnServerDisconnect();
                                break;
                        }
                        break;

                    // Library messages such as debug or warning text are logged; if the body can't
                    // be read as a string, the message's ToString is used instead.
                    default:
                        string message = "";
                        try
                        {
                            message = incoming.ReadString();
                        }
                        catch (Exception)
                        {
                            message = incoming.ToString();
                        }

                        manager.Console.Write(string.Format("[Network {0}] {1}", incoming.MessageType, message), ManagerConsole.COLOR_DEBUG);
                        break;
                }

                // Hands the message back to Lidgren's pool once every handler has read what it
                // needs.
                clientMain.Recycle(incoming);
            }

            sendMovementNext -= Globals.Delta;
        }

        /// <summary>
        /// Fields are written in the order the server must read them: name, password, map and set
        /// hashes, Program.uid, then the four loadout bytes.
        /// </summary>
        public void SendMapLoaded(string hashMap, string hashSet, byte weaponPrimary, byte weaponSecondary, byte grenade, byte skill)
        {
            // Report to the server that the map has loaded.
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.ConnectHello);
            outgoing.Write(playerName);
            outgoing.Write(serverPass);
            outgoing.Write(hashMap);
            outgoing.Write(hashSet);
            outgoing.Write(Program.uid);
            outgoing.Write(weaponPrimary);
            outgoing.Write(weaponSecondary);
            outgoing.Write(grenade);
            outgoing.Write(skill);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        /// <summary>
        /// With no file given, an empty string is still written, so the layout stays fixed.
        /// </summary>
        public void SendFileMissing(FileStatus type, string file = "")
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.FileMissing);
            outgoing.Write((byte)type);
            outgoing.Write(file);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        /// <summary>
        /// This and the next three Send methods carry only their DataStatus byte, the same codes
        /// the matching OnConnect events receive.
        /// </summary>
        public void SendLoadedEntities()
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.ConnectEntities);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        public void SendLoadedWeapons()
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.ConnectWeapons);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        public void SendLoadedSkills()
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.ConnectSkills);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        public void SendLoadedPlayers()
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.ConnectPlayers);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        public void SendReady()
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.ConnectReady);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Packet layout: type, hasPlayer flag, the player block only when the flag is set, four
        /// Int16 queue counts, the melee and grenade flags, then each queue's entries in that same
        /// order.
        /// </summary>
        public void SendWorldData(Player player, byte currentWeapon)
        {
            // Until the countdown expires nothing is sent and the queues are kept, so items
            // gathered now go out with the next packet.
            if (sendMovementNext > 0f) { return; }

            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GameWorld);
            // A null or inactive player sends only the flag false, and the queue data still
            // follows.
            bool hasPlayer = (player != null && player.active);
            outgoing.Write(hasPlayer);
            if (hasPlayer)
            {
                outgoing.Write(player.position);
                // Rotation goes as whole degrees; the cast truncates, so 1.5 radians (about 85.9
                // degrees) is sent as 85.
                outgoing.Write((Int16)(MathHelper.ToDegrees(player.rotation)));
                outgoing.Write(currentWeapon);
                outgoing.Write(player.usingSkill);
                outgoing.Write(player.sprinting);
                outgoing.Write(player.flashlight.IsOn);
            }

            // Write queued object data.
            outgoing.Write((Int16)queueBullets.Count);
            outgoing.Write((Int16)queueBulletsHit.Count);
            outgoing.Write((Int16)queueStationHit.Count);
            outgoing.Write((Int16)queueGrenadesHit.Count);
            outgoing.Write(meleeRequestSent);
            outgoing.Write(grenadeRequestSent);

            if (queueBullets.Count > 0)
            {
                foreach (Bullet bullet in queueBullets)
                {
                    outgoing.Write(bullet.weapon);
                    outgoing.Write(bullet.index);
                    outgoing.Write(bullet.exit);
                    outgoing.Write((Int16)(MathHelper.ToDegrees(bullet.rotation)));
                }
            }

            if (queueBulletsHit.Count > 0)
            {
                foreach (Bullet bulletHit in queueBulletsHit)
                {
                    outgoing.Write(bulletHit.weapon);
                    outgoing.Write(bulletHit.index);
                    outgoing.Write(bulletHit.position);
                    outgoing.Write(bulletHit.exit);
                }
            }

            if (queueStationHit.Count > 0)
            {
                foreach (Vector2 stationHit in queueStationHit)
                {
                    outgoing.Write(stationHit);
                }
            }

            if (queueGrenadesHit.Count > 0)
            {
                foreach (Grenade grenadeHit in queueGrenadesHit)
                {
                    outgoing.Write(grenadeHit.type);
                    outgoing.Write(grenadeHit.position);
                }
            }

            // Lidgren orders messages per channel, so world packets on UpdateWorld are ordered
            // among themselves apart from other reliable traffic.
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, (int)MessageChannel.UpdateWorld);

            // With rateWorld 20, the next send waits 0.05 seconds.
            sendMovementNext = (1f / rateWorld);
            // Clearing after the send means each queued item goes out in one packet only.
            queueBullets.Clear();
            queueBulletsHit.Clear();
            queueStationHit.Clear();
            queueGrenadesHit.Clear();
            meleeRequestSent = false;
            grenadeRequestSent = false;
        }

        /// <summary>
        /// ReliableSequenced on its own channel discards voice data that arrives after newer data;
        /// Write(byte[]) adds no length prefix, so the data runs to the end of the message.
        /// </summary>
        public void SendVoipData(byte[] data)
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GameVoip);
            outgoing.Write(data);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableSequenced, (int)MessageChannel.UpdateVoip);
        }

        /// <summary>
        /// The queue methods only record work; nothing leaves until SendWorldData runs.
        /// </summary>
        public void QueueBullet(Bullet bullet)
        {
            queueBullets.Add(bullet); 
        }
        public void QueueBulletHit(Bullet bullet)
        {
            queueBulletsHit.Add(bullet);
        }
        public void QueueStationHit(Vector2 position)
        {
            queueStationHit.Add(position);
        }
        /// <summary>
        /// A flag, so several melee requests in one send interval collapse into one.
        /// </summary>
        public void QueueMelee()
        {
            meleeRequestSent = true;
        }
        public void QueueGrenade()
        {
            grenadeRequestSent = true;
        }
        public void QueueGrenadeHit(Grenade grenade)
        {
            queueGrenadesHit.Add(grenade);
        }

        /// <summary>
        /// The team flag precedes the text, matching the order the server must read.
        /// </summary>
        public void SendChatMessage(string message, bool team)
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GameChat);
            outgoing.Write(team);
            outgoing.Write(message);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        public void SendRconMessage(string message)
        {
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GameRcon);
            outgoing.Write(message);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }

        public void SendSpawnRequest()
        {
            // Request a spawn.
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GameSpawn);
            outgoing.Write(false);
            // A fixed false and 0L follow the type byte in every spawn request.
            outgoing.Write(0L);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            spawnRequestSent = true;
        }
        public void SendSwitchRequest(byte team)
        {
            // Request a team switch.
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GameSwitch);
            outgoing.Write(team);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            switchRequestSent = true;
        }
        public void SendEquipmentRequest(byte wPrimary, byte wSecondary, byte grenade, byte skill)
        {
            // Request an equipment change.
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GameEquip);
            outgoing.Write(wPrimary);
            outgoing.Write(wSecondary);
            outgoing.Write(grenade);
            outgoing.Write(skill);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        public void SendSuicideRequest(SuicideCause cause)
        {
            // Force a player suicide.
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GameSuicide);
            outgoing.Write((byte)cause);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }
        public void SendPlayerRequest(byte index)
        {
            // Request spectator player change.
            outgoing = clientMain.CreateMessage();
            outgoing.Write((byte)DataStatus.GamePlayer);
            outgoing.Write(index);
            clientMain.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
        }

        // Incoming reads.
        public void ReadServerProperties()
        {
            // Read order must mirror the server's write order. playerID comes first and is what
            // ReadPlayerList uses to pick out the local player, so this must run before it.
            playerID = incoming.ReadInt64();
            serverMap = incoming.ReadString();
            serverName = incoming.ReadString();
            serverPassReq = incoming.ReadBoolean();
            // rateWorld sets the world-packet interval that SendWorldData uses.
            rateWorld = incoming.ReadFloat();
            rateStats = incoming.ReadFloat();
            rateVoip = incoming.ReadFloat();
            scoreLimit = incoming.ReadFloat();
            matchTimeLimit = incoming.ReadFloat();
            roundTimeLimit = incoming.ReadFloat();
            endmatchWait = incoming.ReadInt16();
            spectator = (SpectatorMode)incoming.ReadByte();
            voip = incoming.ReadBoolean();
            voipAll = incoming.ReadBoolean();
            killcam = incoming.ReadBoolean();
            minimap = incoming.ReadBoolean();
            overlays = incoming.ReadBoolean();
            gunRaceAll = incoming.ReadBoolean();
        }
        /// <summary>
        /// Rebuilds players from a full list: each entry is read field by field, initialised, and
        /// either returned as the local player or stored by index. If no entry matches playerID, a
        /// fresh default Player is returned rather than null.
        /// </summary>
        public Player ReadPlayerList(Texture2D texturePlayer, Texture2D textureLight)
        {
            Player playerReturned = new Player();

            // Map/server data is here as well for quicker verification.
            players.Clear();
            // A single byte count, so at most 255 entries.
            byte count = incoming.ReadByte();
            for (int i = 0; i < count; i++)
            {
                Player player = new Player
                {
                    index = incoming.ReadByte(),
                    name = incoming.ReadString(),
                    active = incoming.ReadBoolean(),
                    position = incoming.ReadVector2(),
                    team = (Telrerex.Engine.Team)incoming.ReadByte(),
                    level = incoming.ReadByte(),
                    score = incoming.ReadInt32(),
                    kills = incoming.ReadInt16(),
                    deaths = incoming.ReadInt16(),
                    weaponPrimary = incoming.ReadByte(),
                    weaponPrimaryO = incoming.ReadByte(),
                    weaponSecondary = incoming.ReadByte(),
                    weaponSecondaryO = incoming.ReadByte(),
                    grenade = incoming.ReadByte(),
                    grenadeO = incoming.ReadByte(),
                    skill = incoming.ReadByte(),
                    skillO = incoming.ReadByte(),
                    id = incoming.ReadInt64()
                };
                player.Initialize(texturePlayer, textureLight);
                player.CorrectOverlay();

                // If the player is us, then take control.
                if (player.id == playerID)
                {
                    player.controllable = true;
                    playerReturned = player;
                    playerIndex = player.index;
                }

                else if (!players.ContainsKey(player.index))
                {
                    players.Add(player.index, player);
                }
                else
                {
                    players[player.index] = player;
                }
            }
            // Camera position and zoom follow the last player entry.
            cameraPosition = incoming.ReadVector2();
            cameraZoom = incoming.ReadFloat();

            return playerReturned;
        }

        /// <summary>
        /// Collects other players' flashlights into a new list; the local player taken from
        /// ReadPlayerList is not stored in players, so its light is left out.
        /// </summary>
        public List<Light2D> ReturnPlayerLights()
        {
            List<Light2D> flashlights = new List<Light2D>();
            foreach (KeyValuePair<byte, Player> player in players)
            {
                flashlights.Add(player.Value.flashlight);
            }

            return flashlights;
        }
        /// <summary>
        /// Only name and team are read from incoming; id and index come from the caller.
        /// Dictionary.Add throws ArgumentException if that index is already taken.
        /// </summary>
        public Player PlayerConnected(byte index, long id, Texture2D texturePlayer, Texture2D textureLight)
        {
            Player player = new Player
            {
                id = id,
                index = index,
                name = incoming.ReadString(),
                team = (Telrerex.Engine.Team)incoming.ReadByte()
            };
            player.Initialize(texturePlayer, textureLight);
            player.CorrectOverlay();

            players.Add(index, player);
            return player;
        }
        public Player PlayerDisconnected(byte index)
        {
            // The indexer throws KeyNotFoundException for an unknown index before anything is
            // removed.
            Player player = players[index];
            players.Remove(index);
            return player;
        }
    }

    internal class ReplayFrame
    {
        public void AddEventToFrame(object obj)
        {

        }
    }
}
