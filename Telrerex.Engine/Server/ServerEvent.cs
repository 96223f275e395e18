/*
 * Defines the value types that the server and clients exchange as game events over Lidgren,
 * grouped into match statistics (scoreboard rows, deaths, spawns, switches, pickups, score
 * changes, chat and mode messages) and world state (players, lights, stations, sections, captures,
 * reactors, flags, bullets, grenades, melee, skill and hit events). Every struct pairs an instance
 * Write, which appends its fields to a NetOutgoingMessage, with a static Read, which rebuilds it
 * from a NetIncomingMessage in the same order. These methods write no type marker or length, so
 * the caller must already know which struct comes next and must read exactly what was written. Six
 * of the world structs also have a constructor that snapshots a live entity.
 */
using System;

using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server {
	#region Server Event
	#region Stats
	/// <summary>
	/// One scoreboard row for a player. Outside GunRace the wire form is 10 bytes, one 32-bit int
	/// and three 16-bit shorts, 20 bytes in all; GunRace adds three level bytes, giving 23.
	/// </summary>
	public struct EventStatsPlayer {
		public byte index;
		public byte team;
		/// <summary>
		/// level, levelSub and levelLim cross the wire only in GunRace mode; otherwise Read uses
		/// the short constructor, which sets them to zero.
		/// </summary>
		public byte level;
		public byte levelSub;
		public byte levelLim;
		public byte wPrimary;
		public byte wPrimaryO;
		public byte wSecondary;
		public byte wSecondaryO;
		public byte grenade;
		public byte grenadeO;
		public byte skill;
		public byte skillO;
		/// <summary>
		/// kills, deaths and ping are 16-bit, so each is limited to -32768..32767; score is a
		/// 32-bit int and is declared after them, but it is written and passed to the constructors
		/// before them.
		/// </summary>
		public short kills;
		public short deaths;
		public short ping;
		public int score;
		/// <summary>
		/// The parameter order here is the GunRace wire order, which lets Read feed the stream
		/// straight into it.
		/// </summary>
		public EventStatsPlayer(byte index, byte team, byte level, byte levelSub, byte levelLim, byte wPrimary, byte wPrimaryO, byte wSecondary, byte wSecondaryO, byte grenade, byte grenadeO, byte skill, byte skillO, int score, short kills, short deaths, short ping) {
			this.index = index;
			this.team = team;
			this.level = level;
			this.levelSub = levelSub;
			this.levelLim = levelLim;
			this.wPrimary = wPrimary;
			this.wPrimaryO = wPrimaryO;
			this.wSecondary = wSecondary;
			this.wSecondaryO = wSecondaryO;
			this.grenade = grenade;
			this.grenadeO = grenadeO;
			this.skill = skill;
			this.skillO = skillO;
			this.score = score;
			this.kills = kills;
			this.deaths = deaths;
			this.ping = ping;
		}
		/// <summary>
		/// Used for every mode except GunRace, where the level bytes are not sent; they are zeroed
		/// because this struct constructor must assign every field.
		/// </summary>
		public EventStatsPlayer(byte index, byte team, byte wPrimary, byte wPrimaryO, byte wSecondary, byte wSecondaryO, byte grenade, byte grenadeO, byte skill, byte skillO, int score, short kills, short deaths, short ping) {
			this.index = index;
			this.team = team;
			this.level = 0;
			this.levelSub = 0;
			this.levelLim = 0;
			this.wPrimary = wPrimary;
			this.wPrimaryO = wPrimaryO;
			this.wSecondary = wSecondary;
			this.wSecondaryO = wSecondaryO;
			this.grenade = grenade;
			this.grenadeO = grenadeO;
			this.skill = skill;
			this.skillO = skillO;
			this.score = score;
			this.kills = kills;
			this.deaths = deaths;
			this.ping = ping;
		}
		/// <summary>
		/// The mode defaults to Deathmatch, so callers that omit it produce the 20-byte layout; a
		/// GunRace sender must pass the mode explicitly.
		/// </summary>
		public void Write(NetOutgoingMessage outgoing, GameMode mode = GameMode.Deathmatch) {
			outgoing.Write(index);
			outgoing.Write(team);
			// The level bytes go between team and wPrimary, so the reader has to branch on the
			// mode at that same point to stay aligned.
			if (mode == GameMode.GunRace) {
				outgoing.Write(level);
				outgoing.Write(levelSub);
				outgoing.Write(levelLim);
			}
			outgoing.Write(wPrimary);
			outgoing.Write(wPrimaryO);
			outgoing.Write(wSecondary);
			outgoing.Write(wSecondaryO);
			outgoing.Write(grenade);
			outgoing.Write(grenadeO);
			outgoing.Write(skill);
			outgoing.Write(skillO);
			outgoing.Write(score);
			outgoing.Write(kills);
			outgoing.Write(deaths);
			outgoing.Write(ping);
		}
		/// <summary>
		/// The mode must match the one given to Write; a mismatch shifts every later field by three
		/// bytes and misreads the rest of the message.
		/// </summary>
		public static EventStatsPlayer Read(NetIncomingMessage incoming, GameMode mode = GameMode.Deathmatch) {
			if (mode == GameMode.GunRace) {
				// C# evaluates arguments left to right, so these inline reads take the 13 bytes,
				// the int and the three shorts from the stream in the same order that Write put
				// them there.
				return new EventStatsPlayer(
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadByte(),
					incoming.ReadInt32(),
					incoming.ReadInt16(),
					incoming.ReadInt16(),
					incoming.ReadInt16()
				);
			}
			// Ten bytes here, with no level bytes: index, team, then the four weapon/grenade/skill
			// pairs, followed by score, kills, deaths and ping.
			return new EventStatsPlayer(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadInt32(),
				incoming.ReadInt16(),
				incoming.ReadInt16(),
				incoming.ReadInt16()
			);
		}
	}
	/// <summary>
	/// A death notice naming killer, victim, weapon and cause by byte values, with free text and a
	/// 16-bit wait value.
	/// </summary>
	public struct EventStatsDeath {
		public byte killer;
		public byte victim;
		public byte weapon;
		public byte cause;
		public string causeText;
		public short wait;
		public EventStatsDeath(byte killer, byte victim, byte weapon, byte cause, string causeText, short wait) {
			this.killer = killer;
			this.victim = victim;
			this.weapon = weapon;
			this.cause = cause;
			this.causeText = causeText;
			this.wait = wait;
		}
		/// <summary>
		/// causeText is written before wait. Lidgren prefixes a string with its length, so the
		/// reader can find where wait starts even though the message length varies.
		/// </summary>
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(killer);
			outgoing.Write(victim);
			outgoing.Write(weapon);
			outgoing.Write(cause);
			outgoing.Write(causeText);
			outgoing.Write(wait);
		}
		public static EventStatsDeath Read(NetIncomingMessage incoming) {
			return new EventStatsDeath(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadString(),
				incoming.ReadInt16()
			);
		}
	}
	/// <summary>
	/// A spawn notice that carries the player index, grenade count, position and maximum health.
	/// </summary>
	public struct EventStatsSpawn {
		public byte index;
		public byte grenades;
		public Vector2 position;
		public float healthMax;
		public EventStatsSpawn(byte index, byte grenades, Vector2 position, float healthMax) {
			this.index = index;
			this.grenades = grenades;
			this.position = position;
			this.healthMax = healthMax;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(grenades);
			// Vector2 is written through the Lidgren.Network.Xna extensions; ReadVector2 in Read
			// is the matching call.
			outgoing.Write(position);
			outgoing.Write(healthMax);
		}
		public static EventStatsSpawn Read(NetIncomingMessage incoming) {
			return new EventStatsSpawn(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadVector2(),
				incoming.ReadFloat()
			);
		}
	}
	/// <summary>
	/// A three-field event made of an index, a message byte and a switched flag, sent in that
	/// order.
	/// </summary>
	public struct EventStatsSwitch {
		public byte index;
		public byte message;
		public bool switched;
		public EventStatsSwitch(byte index, byte message, bool switched) {
			this.index = index;
			this.message = message;
			this.switched = switched;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(message);
			outgoing.Write(switched);
		}
		public static EventStatsSwitch Read(NetIncomingMessage incoming) {
			return new EventStatsSwitch(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadBoolean()
			);
		}
	}
	/// <summary>
	/// A pickup event of two bytes: who picked up and the pickup type.
	/// </summary>
	public struct EventStatsPickup {
		public byte picker;
		public byte type;
		public EventStatsPickup(byte picker, byte type) {
			this.picker = picker;
			this.type = type;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(picker);
			outgoing.Write(type);
		}
		public static EventStatsPickup Read(NetIncomingMessage incoming) {
			return new EventStatsPickup(
				incoming.ReadByte(),
				incoming.ReadByte()
			);
		}
	}
	/// <summary>
	/// A score change; amount is a signed 16-bit value, so it can carry negatives within
	/// -32768..32767.
	/// </summary>
	public struct EventStatsScore {
		public byte player;
		public byte type;
		public short amount;
		public EventStatsScore(byte player, byte type, short amount) {
			this.player = player;
			this.type = type;
			this.amount = amount;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(player);
			outgoing.Write(type);
			outgoing.Write(amount);
		}
		public static EventStatsScore Read(NetIncomingMessage incoming) {
			return new EventStatsScore(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadInt16()
			);
		}
	}
	/// <summary>
	/// A chat line. The fields are declared in a different order from the wire order; Write, Read
	/// and the constructor all use the parameter order, starting with index.
	/// </summary>
	public struct EventStatsChat {
		public string name;
		public string message;
		public string receiver;
		public byte index;
		public byte pvt;
		public byte team;
		public bool system;
		/// <summary>
		/// pvt defaults to 0 and system to false, so ordinary player chat can omit them.
		/// </summary>
		public EventStatsChat(byte index, string name, string message, string receiver, byte team, byte pvt = 0, bool system = false) {
			this.index = index;
			this.name = name;
			this.message = message;
			this.receiver = receiver;
			this.team = team;
			this.pvt = pvt;
			this.system = system;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(name);
			outgoing.Write(message);
			outgoing.Write(receiver);
			outgoing.Write(team);
			outgoing.Write(pvt);
			outgoing.Write(system);
		}
		public static EventStatsChat Read(NetIncomingMessage incoming) {
			return new EventStatsChat(
				incoming.ReadByte(),
				incoming.ReadString(),
				incoming.ReadString(),
				incoming.ReadString(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadBoolean()
			);
		}
	}
	/// <summary>
	/// A mode message with optional text and targeting flags.
	/// </summary>
	public struct EventStatsMode {
		public byte message;
		public byte index;
		public bool all;
		public bool team;
		public String aux;
		/// <summary>
		/// When only a message byte is given, aux is empty, all is true, team is false and index is
		/// 0.
		/// </summary>
		public EventStatsMode(byte message, String aux = "", bool all = true, bool team = false, byte index = 0) {
			this.message = message;
			this.aux = aux;
			this.all = all;
			this.team = team;
			this.index = index;
		}
		/// <summary>
		/// The wire order follows the constructor parameters (message, aux, all, team, index), not
		/// the field declaration order, and Read relies on this.
		/// </summary>
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(message);
			outgoing.Write(aux);
			outgoing.Write(all);
			outgoing.Write(team);
			outgoing.Write(index);
		}
		public static EventStatsMode Read(NetIncomingMessage incoming) {
			return new EventStatsMode(
				incoming.ReadByte(),
				incoming.ReadString(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean(),
				incoming.ReadByte()
			);
		}
	}
	#endregion
	#region World
	/// <summary>
	/// A per-player world snapshot holding five state flags, health, speed factor, position, a
	/// 16-bit angle and a flash byte.
	/// </summary>
	public struct EventWorldPlayer {
		public byte index;
		public bool active;
		public bool render;
		public bool skill;
		public bool sprinting;
		public bool flashlight;
		public float health;
		public float speedFactor;
		public Vector2 position;
		/// <summary>
		/// Whole degrees as a 16-bit integer, so any fractional part is dropped before sending.
		/// </summary>
		public Int16 degrees;
		public byte flash;
		public EventWorldPlayer(byte index, bool active, bool render, bool skill, bool sprinting, bool flashlight, float health, float speedFactor, Vector2 position, Int16 degrees, byte flash) {
			this.index = index;
			this.active = active;
			this.render = render;
			this.skill = skill;
			this.sprinting = sprinting;
			this.flashlight = flashlight;
			this.health = health;
			this.speedFactor = speedFactor;
			this.position = position;
			this.degrees = degrees;
			this.flash = flash;
		}
		/// <summary>
		/// The five booleans follow the index directly; Read must take them in the same sequence,
		/// because swapping two of them would still parse but would set the wrong flags.
		/// </summary>
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(active);
			outgoing.Write(render);
			outgoing.Write(skill);
			outgoing.Write(sprinting);
			outgoing.Write(flashlight);
			outgoing.Write(health);
			outgoing.Write(speedFactor);
			outgoing.Write(position);
			outgoing.Write(degrees);
			outgoing.Write(flash);
		}
		public static EventWorldPlayer Read(NetIncomingMessage incoming) {
			return new EventWorldPlayer(
				incoming.ReadByte(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean(),
				incoming.ReadFloat(),
				incoming.ReadFloat(),
				incoming.ReadVector2(),
				incoming.ReadInt16(),
				incoming.ReadByte()
			);
		}
	}
	/// <summary>
	/// Light state sent by a 16-bit index, so light indexes can go up to 32767, unlike the byte
	/// player indexes.
	/// </summary>
	public struct EventWorldLight {
		public short index;
		public bool enabled;
		public short degrees;
		public short fov;
		public EventWorldLight(short index, bool enabled, short degrees, short fov) {
			this.index = index;
			this.enabled = enabled;
			this.degrees = degrees;
			this.fov = fov;
		}
		/// <summary>
		/// Angle and FOV are rounded with Math.Round, which by default rounds halves to the nearest
		/// even value: 44.5 becomes 44, 45.5 becomes 46 and 30.2 becomes 30. The result is cast to
		/// short.
		/// </summary>
		public EventWorldLight(EntityLight light) : this(light.index, light.Enabled, (short)Math.Round(light.Angle), (short)Math.Round(light.FOV)) {
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(enabled);
			outgoing.Write(degrees);
			outgoing.Write(fov);
		}
		public static EventWorldLight Read(NetIncomingMessage incoming) {
			return new EventWorldLight(
				incoming.ReadInt16(),
				incoming.ReadBoolean(),
				incoming.ReadInt16(),
				incoming.ReadInt16()
			);
		}
	}
	/// <summary>
	/// Station state: a 16-bit index plus the current package as one byte.
	/// </summary>
	public struct EventWorldStation {
		public short index;
		public byte current;
		public EventWorldStation(short index, byte current) {
			this.index = index;
			this.current = current;
		}
		/// <summary>
		/// CurrentPackage is cast to byte, so only one byte of it goes on the wire.
		/// </summary>
		public EventWorldStation(EntityStation station) : this(station.index, (byte)station.CurrentPackage) {
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(current);
		}
		public static EventWorldStation Read(NetIncomingMessage incoming) {
			return new EventWorldStation(
				incoming.ReadInt16(),
				incoming.ReadByte()
			);
		}
	}
	/// <summary>
	/// Section access for four teams, sent as a 16-bit index followed by four booleans in A to D
	/// order.
	/// </summary>
	public struct EventWorldSection {
		public short index;
		public bool allowTeamA;
		public bool allowTeamB;
		public bool allowTeamC;
		public bool allowTeamD;
		public EventWorldSection(short index, bool allowTeamA, bool allowTeamB, bool allowTeamC, bool allowTeamD) {
			this.index = index;
			this.allowTeamA = allowTeamA;
			this.allowTeamB = allowTeamB;
			this.allowTeamC = allowTeamC;
			this.allowTeamD = allowTeamD;
		}
		/// <summary>
		/// Copies the section's index and its four AllowTeam values in the same A to D order used
		/// on the wire.
		/// </summary>
		public EventWorldSection(EntitySection section) : this(section.index, section.AllowTeamA, section.AllowTeamB, section.AllowTeamC, section.AllowTeamD) {
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(allowTeamA);
			outgoing.Write(allowTeamB);
			outgoing.Write(allowTeamC);
			outgoing.Write(allowTeamD);
		}
		public static EventWorldSection Read(NetIncomingMessage incoming) {
			return new EventWorldSection(
				incoming.ReadInt16(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean()
			);
		}
	}
	/// <summary>
	/// Capture point state: a 16-bit index followed by five bytes.
	/// </summary>
	public struct EventWorldCapture {
		public short index;
		public byte state;
		public byte team;
		public byte actingTeam;
		public byte currentTeam;
		public byte percentage;
		public EventWorldCapture(short index, byte state, byte team, byte actingTeam, byte currentTeam, byte percentage) {
			this.index = index;
			this.state = state;
			this.team = team;
			this.actingTeam = actingTeam;
			this.currentTeam = currentTeam;
			this.percentage = percentage;
		}
		/// <summary>
		/// state, Team, actingTeam and currentTeam are cast to byte; percentage is passed without a
		/// cast, so it must already convert implicitly to byte.
		/// </summary>
		public EventWorldCapture(EntityCapture capture) : this(capture.index, (byte)capture.state, (byte)capture.Team, (byte)capture.actingTeam, (byte)capture.currentTeam, capture.percentage) {
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(state);
			outgoing.Write(team);
			outgoing.Write(actingTeam);
			outgoing.Write(currentTeam);
			outgoing.Write(percentage);
		}
		public static EventWorldCapture Read(NetIncomingMessage incoming) {
			return new EventWorldCapture(
				incoming.ReadInt16(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte()
			);
		}
	}
	/// <summary>
	/// Reactor state: a 16-bit index, a state byte and two percentage bytes.
	/// </summary>
	public struct EventWorldReactor {
		public short index;
		public byte state;
		public byte activityPercentage;
		public byte armedPercentage;
		public EventWorldReactor(short index, byte state, byte activityPercentage, byte armedPercentage) {
			this.index = index;
			this.state = state;
			this.activityPercentage = activityPercentage;
			this.armedPercentage = armedPercentage;
		}
		/// <summary>
		/// Only state needs a cast; the two percentages are passed directly, so they must already
		/// convert implicitly to byte.
		/// </summary>
		public EventWorldReactor(EntityReactor reactor) : this(reactor.index, (byte)reactor.state, reactor.activityPercentage, reactor.armedPercentage) {
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(state);
			outgoing.Write(activityPercentage);
			outgoing.Write(armedPercentage);
		}
		public static EventWorldReactor Read(NetIncomingMessage incoming) {
			return new EventWorldReactor(
				incoming.ReadInt16(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte()
			);
		}
	}
	/// <summary>
	/// Flag state: a 16-bit index, state and player bytes, and a position.
	/// </summary>
	public struct EventWorldFlag {
		public short index;
		public byte state;
		public byte player;
		public Vector2 position;
		public EventWorldFlag(short index, byte state, byte player, Vector2 position) {
			this.index = index;
			this.state = state;
			this.player = player;
			this.position = position;
		}
		/// <summary>
		/// flag.player is passed without a cast, so it must already convert implicitly to byte;
		/// state is cast.
		/// </summary>
		public EventWorldFlag(EntityFlag flag) : this(flag.index, (byte)flag.state, flag.player, flag.position) {
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(index);
			outgoing.Write(state);
			outgoing.Write(player);
			outgoing.Write(position);
		}
		public static EventWorldFlag Read(NetIncomingMessage incoming) {
			return new EventWorldFlag(
				incoming.ReadInt16(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadVector2()
			);
		}
	}
	/// <summary>
	/// A fired bullet, identified by player, weapon and index bytes, with its start position and
	/// 16-bit angle.
	/// </summary>
	public struct EventWorldBullet {
		public byte player;
		public byte weapon;
		public byte index;
		public Vector2 position;
		public short degrees;
		public EventWorldBullet(byte player, byte weapon, byte index, Vector2 position, short degrees) {
			this.player = player;
			this.weapon = weapon;
			this.index = index;
			this.position = position;
			this.degrees = degrees;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(player);
			outgoing.Write(weapon);
			outgoing.Write(index);
			outgoing.Write(position);
			outgoing.Write(degrees);
		}
		public static EventWorldBullet Read(NetIncomingMessage incoming) {
			return new EventWorldBullet(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadVector2(),
				incoming.ReadInt16()
			);
		}
	}
	/// <summary>
	/// A thrown grenade: player and grenade bytes, an exit position and a 16-bit angle.
	/// </summary>
	public struct EventWorldGrenade {
		public byte player;
		public byte grenade;
		public Vector2 exit;
		public short degrees;
		public EventWorldGrenade(byte player, byte grenade, Vector2 exit, short degrees) {
			this.player = player;
			this.grenade = grenade;
			this.exit = exit;
			this.degrees = degrees;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(player);
			outgoing.Write(grenade);
			outgoing.Write(exit);
			outgoing.Write(degrees);
		}
		public static EventWorldGrenade Read(NetIncomingMessage incoming) {
			return new EventWorldGrenade(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadVector2(),
				incoming.ReadInt16()
			);
		}
	}
	/// <summary>
	/// A melee swing, carrying the player, the position and whether it hit.
	/// </summary>
	public struct EventWorldMelee {
		public byte player;
		public Vector2 position;
		public bool hit;
		public EventWorldMelee(byte player, Vector2 position, bool hit) {
			this.player = player;
			this.position = position;
			this.hit = hit;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(player);
			outgoing.Write(position);
			outgoing.Write(hit);
		}
		public static EventWorldMelee Read(NetIncomingMessage incoming) {
			return new EventWorldMelee(
				incoming.ReadByte(),
				incoming.ReadVector2(),
				incoming.ReadBoolean()
			);
		}
	}
	/// <summary>
	/// A skill applied by one player to another, with a float factor sent as 32 bits.
	/// </summary>
	public struct EventWorldSkill {
		public byte hitter;
		public byte victim;
		public byte skill;
		public float factor;
		public EventWorldSkill(byte hitter, byte victim, byte skill, float factor) {
			this.hitter = hitter;
			this.victim = victim;
			this.skill = skill;
			this.factor = factor;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(hitter);
			outgoing.Write(victim);
			outgoing.Write(skill);
			outgoing.Write(factor);
		}
		public static EventWorldSkill Read(NetIncomingMessage incoming) {
			return new EventWorldSkill(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadFloat()
			);
		}
	}
	/// <summary>
	/// A bullet hit: three bytes, 16-bit damage, two flags, and exit and impact positions.
	/// </summary>
	public struct EventWorldHit {
		public byte hitter;
		public byte victim;
		public byte bullet;
		public short damage;
		public bool remove;
		public bool overlay;
		public Vector2 exit;
		public Vector2 impact;
		public EventWorldHit(byte hitter, byte victim, byte bullet, short damage, bool remove, bool overlay, Vector2 exit, Vector2 impact) {
			this.hitter = hitter;
			this.victim = victim;
			this.bullet = bullet;
			this.damage = damage;
			this.remove = remove;
			this.overlay = overlay;
			this.exit = exit;
			this.impact = impact;
		}
		/// <summary>
		/// exit is written before impact. Both are Vector2, so reading them in the other order
		/// would not fail; it would silently swap the two points.
		/// </summary>
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(hitter);
			outgoing.Write(victim);
			outgoing.Write(bullet);
			outgoing.Write(damage);
			outgoing.Write(remove);
			outgoing.Write(overlay);
			outgoing.Write(exit);
			outgoing.Write(impact);
		}
		/// <summary>
		/// The read order must match Write exactly, and the last two ReadVector2 calls fill exit
		/// and then impact.
		/// </summary>
		public static EventWorldHit Read(NetIncomingMessage incoming) {
			return new EventWorldHit(
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadByte(),
				incoming.ReadInt16(),
				incoming.ReadBoolean(),
				incoming.ReadBoolean(),
				incoming.ReadVector2(),
				incoming.ReadVector2()
			);
		}
	}
	#endregion
	#endregion
}
