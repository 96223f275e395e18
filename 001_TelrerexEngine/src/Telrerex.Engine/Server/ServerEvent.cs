using System;

using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server {
	#region Server Event
	#region Stats
	public struct EventStatsPlayer {
		public byte index;
		public byte team;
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
		public short kills;
		public short deaths;
		public short ping;
		public int score;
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
		public void Write(NetOutgoingMessage outgoing, GameMode mode = GameMode.Deathmatch) {
			outgoing.Write(index);
			outgoing.Write(team);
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
		public static EventStatsPlayer Read(NetIncomingMessage incoming, GameMode mode = GameMode.Deathmatch) {
			if (mode == GameMode.GunRace) {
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
	public struct EventStatsDeath {
		public byte killer;
		public byte victim;
		public byte weapon;
		public byte cause;
		public string str;
		public short wait;
		public EventStatsDeath(byte killer, byte victim, byte weapon, byte cause, string str, short wait) {
			this.killer = killer;
			this.victim = victim;
			this.weapon = weapon;
			this.cause = cause;
			this.str = str;
			this.wait = wait;
		}
		public void Write(NetOutgoingMessage outgoing) {
			outgoing.Write(killer);
			outgoing.Write(victim);
			outgoing.Write(weapon);
			outgoing.Write(cause);
			outgoing.Write(str);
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
	public struct EventStatsChat {
		public string name;
		public string message;
		public string receiver;
		public byte index;
		public byte pvt;
		public byte team;
		public bool system;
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
	public struct EventStatsMode {
		public byte message;
		public byte index;
		public bool all;
		public bool team;
		public String aux;
		public EventStatsMode(byte message, String aux = "", bool all = true, bool team = false, byte index = 0) {
			this.message = message;
			this.aux = aux;
			this.all = all;
			this.team = team;
			this.index = index;
		}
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
	#endregion
	#endregion
}
