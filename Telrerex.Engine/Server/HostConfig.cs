/*
 * Loads host settings from a key = value configuration file into public fields, which start at the
 * defaults given here. Each value is read with the field's current value passed as the default.
 * Many values are then clamped to a range, and one bound depends on a value read earlier. Gun race
 * weapons are resolved in a separate call, ReadGunRaceConfig, because it needs the weapon table.
 * It reuses the configuration loaded by the path constructor. ReturnGrenadeAmount maps a grenade
 * type to its configured count.
 */
namespace Telrerex.Engine.Server {
	using System.Collections.Generic;
	
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Input;

	using Telrerex.Engine.Components;

	public class HostConfig {

		/// <summary>
		/// Set only by the path constructor. ReadGunRaceConfig reads from it, so that method needs
		/// an instance built from a path.
		/// </summary>
		private Configuration config;

		public string serverName = "Telrerex Server";
		public string serverPass = "";
		public string serverRcon = "";
		public Region serverRegion;
		public int serverPort = 27100;
		public int serverSlots = 16;
		public SpectatorMode serverSpectator = SpectatorMode.Enabled;

		public LogLevel logLevel = LogLevel.Trace;
		public float rateWorld = 30f;
		public float rateStats = 4f;
		public float rateUpload = 30f;
		public float rateMaster = 120f;
		public float rateVoip = 10f;

		public short waitSpawn = 5;
		public short waitSwitch = 10;
		public short waitEndMatch = 15;

		public bool optionVoip = false;
		public bool optionVoipAll = false;
		public bool optionUpload = true;
		public bool optionScripts = true;
		public bool optionOverlays = true;
		public bool optionKillcam = true;
		public bool optionMinimap = true;
		public bool optionPure = true;

		public bool optionTeamAuto = true;
		public bool optionTeamBalance = true;
		public bool optionTeamDamage = true;
		public bool optionTeamDamageNotify = true;

		public bool optionScoreDamage = true;
		public bool optionDomKillsCount = false;
		
		public float switchProgress = 0.75f;
		public float stationTime = Consts.STATION_SPAWN_TIME;

		public float damageMelee = Consts.MELEE_DAMAGE;
		public float playerSpeedBase = 1f;
		public float playerSpeedSprint = 1.75f;
		
		public byte grenadeFragAmount = 2;
		public byte grenadeFlashAmount = 3;
		public byte grenadeSmokeAmount = 3;

		public short scoreKill = 50;
		public short scoreKillTeam = 100;

		public float dmScoreLimit = 30f;
		public float tdmScoreLimit = 50f;
		public float sqdmScoreLimit = 50f;

		public float domScoreLimit = 100f;
		public float domScoreSpeed = 5f;
		public float domTimeCapture = 5f;
		public float domTimeNeutralize = 5f;
		public float domTimePlayerFactor = 1f;
		public short domScoreCaptured = 150;
		public short domScoreCapturedAssist = 100;
		public short domScoreNeutralized = 100;
		public short domScoreNeutralizedAssist = 50;

		public float batkTickets = 30f;
		public float batkTimeArm = 5f;
		public float batkTimeDisarm = 5f;
		public float batkTimeExplode = 20f;
		public float batkTimePlayerFactor = 0.8f;
		public float batkTicketRenewalFactor = 0.9f;
		public short batkScoreArmed = 75;
		public short batkScoreArmedAssist = 25;
		public short batkScoreDefused = 150;
		public short batkScoreDefusedAssist = 75;
		public short batkScoreBlown = 250;

		public float ctfScoreLimit = 3f;
		public short ctfScoreFlagTaken = 50;
		public short ctfScoreFlagPickedUp = 10;
		public short ctfScoreFlagReturned = 50;
		public short ctfScoreFlagCaptured = 150;

		public byte prPlayerLimit = 2;
		public float prMatchTimeStart = 10f;
		public float prMatchTimeLimit = 1800f;
		public float prRoundTimeLimit = 180f;
		public float prRoundTimeEnd = 20f;
		public float prRoundLimit = 20f;
		public float prSpeed = 2f;
		public short prHealth = 300;
		public bool prTeamDamage = true;
		public Dictionary<long, int> prPredatorDamage;

		public bool grAll = true;
		/// <summary>
		/// Comma-separated entries of weapon name and kill count joined by '|'. InitGunRaceConfig
		/// parses this format.
		/// </summary>
		public string grWeapStr = "ump90|2, pp300|2, c550b|2, c500|2, s40|2, spas9|2, saiga|2, mg100|2, mg110|2, rpg9|2, rpg2|2, p8|2, magnum|2, m93r2|2";
		/// <summary>
		/// Stays empty until ReadGunRaceConfig replaces it with a parsed list.
		/// </summary>
		public List<GunRaceWeapon> grWeapons = new List<GunRaceWeapon>();

		/// <summary>
		/// Keeps every field at its declared default and loads no configuration.
		/// </summary>
		public HostConfig() {

		}

		/// <summary>
		/// Reads shared settings first, then server and game mode settings. The order matters where
		/// one clamp uses another field, as rate_upload does.
		/// </summary>
		public HostConfig(string path) {
			config = new Configuration();
			// The pattern captures a key group and a value group from lines such as "server_port =
			// 27100"; the format string lays out the same shape.
			config.Initialize(path, true, "([A-Z0-9_]*)[ \t]*=[ \t]*(.+)", "{0} = {1}");

			// Shared
			this.logLevel = (LogLevel) (config.GetByte("log", (byte)this.logLevel));
			// Wait times are floored at 1, so a configured 0 or a negative value becomes 1.
			this.waitSpawn = (short)MathHelper.Max(1, config.GetShort("wait_spawn", this.waitSpawn));
			this.waitSwitch = (short)MathHelper.Max(1, config.GetShort("wait_switch", this.waitSwitch));
			this.waitEndMatch = (short)MathHelper.Max(1, config.GetShort("wait_endmatch", this.waitEndMatch));

			this.optionOverlays = config.GetBoolean("player_overlay", this.optionOverlays);
			this.optionKillcam = config.GetBoolean("killcam", this.optionKillcam);
			this.optionMinimap = config.GetBoolean("minimap", this.optionMinimap);

			this.optionTeamAuto = config.GetBoolean("team_auto", this.optionTeamAuto);
			this.optionTeamBalance = config.GetBoolean("team_balance", this.optionTeamBalance);
			this.optionTeamDamage = config.GetBoolean("team_damage", this.optionTeamDamage);
			this.optionTeamDamageNotify = config.GetBoolean("team_damage_notify", this.optionTeamDamageNotify);

			this.optionScoreDamage = config.GetBoolean("score_damage", this.optionScoreDamage);
			this.optionDomKillsCount = config.GetBoolean("dom_kills_count", this.optionDomKillsCount);

			// Clamped to the 0..1 range, so 1.5 becomes 1 and -0.2 becomes 0.
			this.switchProgress = MathHelper.Clamp(config.GetFloat("switch_progress", this.switchProgress), 0, 1);

			this.stationTime = config.GetFloat("station_time", this.stationTime);

			this.damageMelee = config.GetFloat("melee_damage", this.damageMelee);
			this.playerSpeedBase = config.GetFloat("player_speed_base", this.playerSpeedBase);
			this.playerSpeedSprint = config.GetFloat("player_speed_sprint", this.playerSpeedSprint);

			this.scoreKill = config.GetShort("score_kill", this.scoreKill);
			this.scoreKillTeam = config.GetShort("score_kill_team", this.scoreKillTeam);

			this.grenadeFragAmount = config.GetByte("grenade_frag_amount", this.grenadeFragAmount);
			this.grenadeFlashAmount = config.GetByte("grenade_flash_amount", this.grenadeFlashAmount);
			this.grenadeSmokeAmount = config.GetByte("grenade_smoke_amount", this.grenadeSmokeAmount);

			// Server only
			this.serverSpectator = (SpectatorMode) (byte) MathHelper.Clamp(config.GetByte("spectator", (byte)this.serverSpectator), (byte)SpectatorMode.Disabled, (byte)SpectatorMode.Team);

			// rate_world must be read before rate_upload, because its clamped value sets the
			// upload ceiling.
			this.rateWorld = MathHelper.Clamp(config.GetFloat("rate_world", this.rateWorld), 10, 240);
			this.rateStats = MathHelper.Clamp(config.GetFloat("rate_stats", this.rateStats), 1, 120);
			this.rateVoip = MathHelper.Clamp(config.GetFloat("rate_voip", this.rateVoip), 1, 40);
			// The upload rate is capped at 1.5 times the world rate. With the default world rate
			// of 30 the cap is 45, so a configured 60 becomes 45.
			this.rateUpload = MathHelper.Clamp(config.GetFloat("rate_upload", this.rateUpload), 1, this.rateWorld * 1.5f);
			this.rateMaster = config.GetFloat("rate_announce", this.rateMaster);

			// The byte is clamped to the enum's numeric range from World to Africa before the
			// cast, so out-of-range numbers land on the nearest end.
			this.serverRegion = (Region) (byte) MathHelper.Clamp(config.GetByte("server_region", (byte)this.serverRegion), (byte)Region.World, (byte)Region.Africa);
			this.serverName = config.GetValue("server_name", this.serverName, true);
			// Names longer than the limit are cut to SERVER_CHAR_LIMIT characters. TrimEnd then
			// removes any spaces the cut leaves at the end, so the result can be shorter than the
			// limit.
			this.serverName = (this.serverName.Length > Consts.SERVER_CHAR_LIMIT ? this.serverName.Substring(0, Consts.SERVER_CHAR_LIMIT).TrimEnd() : this.serverName);
			this.serverRcon = config.GetValue("server_rcon", this.serverRcon, true);
			this.serverPass = config.GetValue("server_pass", this.serverPass, true);

			// Clamped to the valid non-zero TCP/UDP port range.
			this.serverPort = MathHelper.Clamp(config.GetInteger("server_port", this.serverPort), 1, 65535);
			// Slot count is held between 1 and 16.
			this.serverSlots = MathHelper.Clamp(config.GetInteger("server_slots", this.serverSlots), 1, 16);

			this.optionPure = config.GetBoolean("server_pure", this.optionPure);
			this.optionVoip = config.GetBoolean("server_voip", this.optionVoip);
			this.optionVoipAll = config.GetBoolean("server_voip_all", this.optionVoipAll);
			this.optionUpload = config.GetBoolean("server_upload", this.optionUpload);
			this.optionScripts = config.GetBoolean("scripts", this.optionScripts);

			this.dmScoreLimit = config.GetFloat("dm_score_limit", this.dmScoreLimit);

			this.tdmScoreLimit = config.GetFloat("tdm_score_limit", this.tdmScoreLimit);

			this.sqdmScoreLimit = config.GetFloat("sqdm_score_limit", this.sqdmScoreLimit);

			this.domScoreLimit = config.GetFloat("dom_score_limit", this.domScoreLimit);
			// Dominance speed and timing values are bounded below by 0.1, which keeps them
			// positive. Score limits and point awards are read without clamping.
			this.domScoreSpeed = MathHelper.Clamp(config.GetFloat("dom_score_speed", this.domScoreSpeed), 0.1f, 60);
			this.domTimeCapture = MathHelper.Clamp(config.GetFloat("dom_time_capture", this.domTimeCapture), 0.1f, 50);
			this.domTimeNeutralize = MathHelper.Clamp(config.GetFloat("dom_time_neutralize", this.domTimeNeutralize), 0.1f, 50);
			this.domTimePlayerFactor = MathHelper.Clamp(config.GetFloat("dom_time_player_factor", this.domTimePlayerFactor), 0.1f, 10f);
			this.domScoreCaptured = config.GetShort("dom_score_captured", this.domScoreCaptured);
			this.domScoreCapturedAssist = config.GetShort("dom_score_captured_assist", this.domScoreCapturedAssist);
			this.domScoreNeutralized = config.GetShort("dom_score_neutralized", this.domScoreNeutralized);
			this.domScoreNeutralizedAssist = config.GetShort("dom_score_neutralized_assist", this.domScoreNeutralizedAssist);

			this.batkTickets = config.GetFloat("batk_tickets", this.batkTickets);
			this.batkTimeArm = MathHelper.Clamp(config.GetFloat("batk_time_arm", this.batkTimeArm), 0.1f, 60);
			this.batkTimeDisarm = MathHelper.Clamp(config.GetFloat("batk_time_disarm", this.batkTimeDisarm), 0.1f, 60);
			this.batkTimeExplode = MathHelper.Clamp(config.GetFloat("batk_time_explode", this.batkTimeExplode), 0.1f, 120);
			this.batkTimePlayerFactor = MathHelper.Clamp(config.GetFloat("batk_time_player_factor", this.batkTimePlayerFactor), 0.1f, 10);
			// Capped at 1, so the factor can be at most 1.
			this.batkTicketRenewalFactor = MathHelper.Clamp(config.GetFloat("batk_ticket_renewal_factor", this.batkTicketRenewalFactor), 0.1f, 1f);
			this.batkScoreArmed = config.GetShort("batk_score_armed", this.batkScoreArmed);
			this.batkScoreArmedAssist = config.GetShort("batk_score_armed_assist", this.batkScoreArmedAssist);
			this.batkScoreDefused = config.GetShort("batk_score_defused", this.batkScoreDefused);
			this.batkScoreDefusedAssist = config.GetShort("batk_score_defused_assist", this.batkScoreDefusedAssist);
			this.batkScoreBlown = config.GetShort("batk_score_blown", this.batkScoreBlown);

			this.ctfScoreLimit = config.GetFloat("ctf_score_limit", this.ctfScoreLimit);
			this.ctfScoreFlagTaken = config.GetShort("ctf_score_flag_taken", this.ctfScoreFlagTaken);
			this.ctfScoreFlagPickedUp = config.GetShort("ctf_score_flag_picked_up", this.ctfScoreFlagPickedUp);
			this.ctfScoreFlagReturned = config.GetShort("ctf_score_flag_returned", this.ctfScoreFlagReturned);
			this.ctfScoreFlagCaptured = config.GetShort("ctf_score_flag_captured", this.ctfScoreFlagCaptured);

			// None of the pr_ values are clamped, so a configured value is used as is.
			this.prPlayerLimit = config.GetByte("pr_player_limit", this.prPlayerLimit);
			this.prMatchTimeStart = config.GetFloat("pr_match_time_start", this.prMatchTimeStart);
			this.prMatchTimeLimit = config.GetFloat("pr_match_time_limit", this.prMatchTimeLimit);
			this.prRoundTimeLimit = config.GetFloat("pr_round_time_limit", this.prRoundTimeLimit);
			this.prRoundTimeEnd = config.GetFloat("pr_round_time_end", this.prRoundTimeEnd);
			this.prRoundLimit = config.GetFloat("pr_round_limit", this.prRoundLimit);
			this.prSpeed = config.GetFloat("pr_speed", this.prSpeed);
			this.prHealth = config.GetShort("pr_health", this.prHealth);
			this.prTeamDamage = config.GetBoolean("pr_team_damage", this.prTeamDamage);
		}

		/// <summary>
		/// Reads gr_all and gr_weapons, then replaces grWeapons with the parsed list. It is a
		/// separate call because resolving names needs the weapon table.
		/// </summary>
		public void ReadGunRaceConfig(Dictionary<byte, Weapon> weapons) {
			this.grAll = config.GetBoolean("gr_all", this.grAll);
			this.grWeapStr = config.GetValue("gr_weapons", this.grWeapStr, false);
			this.grWeapons = InitGunRaceConfig(this.grWeapStr, weapons);
		}

		/// <summary>
		/// Builds the list in string order. For "ump90|2, pp300|x, foo|3", ump90 gets 2 kills,
		/// pp300 falls back to 1 kill and foo is dropped if no weapon has that id. A melee entry
		/// always ends the list, so the result is never empty.
		/// </summary>
		public List<GunRaceWeapon> InitGunRaceConfig(string str, Dictionary<byte, Weapon> weapons) {
			List<Weapon> _weapons = new List<Weapon>(weapons.Values);
			List<GunRaceWeapon> raceWeapons = new List<GunRaceWeapon>();
			
			// RemoveEmptyEntries skips blank pieces such as those from ",,". Pieces that are only
			// spaces are not skipped.
			foreach(string wStr in str.Split(new char[]{','}, System.StringSplitOptions.RemoveEmptyEntries)) {
				// 255 marks "not resolved". It is also the id used for the closing melee entry.
				byte id = 255;
				byte kills = 1;

				// Splitting into at most two parts keeps everything after the first '|' as the
				// kill text. "a|2|3" yields "2|3", which fails to parse. Empty parts are removed,
				// so "|3" yields only "3", which is then treated as the name.
				string[] vals = wStr.Split(new char[]{'|'}, 2, System.StringSplitOptions.RemoveEmptyEntries);
				if (vals.Length > 1) {
					// Text that is not a number from 0 to 255, such as "x" or "300", resets kills
					// to 1. An entry with no '|' also keeps 1.
					if (!byte.TryParse(vals[1].Trim(), out kills)) kills = 1;
				}

				if (vals.Length > 0) {
					// Matches the trimmed name against each weapon's string id and takes the first
					// match. The stored id is the weapon's gID, not its name.
					Weapon lookup = _weapons.Find(weapon => weapon.id == vals[0].Trim());
					if (lookup != null)
						id = lookup.gID;
				}

				// Names with no matching weapon are dropped without any error.
				if (id != 255) {
					raceWeapons.Add(new GunRaceWeapon() { id = id, kills = kills });
				}

			}

			// The melee step is appended after all parsed entries, with id 255 and 1 kill.
			raceWeapons.Add(new GunRaceWeapon() { id = 255, kills = 1, melee = true });

			return raceWeapons;
		}

		/// <summary>
		/// Grenade types outside the three listed get 0.
		/// </summary>
		public byte ReturnGrenadeAmount(GrenadeType type) {
			switch (type) {
				case GrenadeType.Fragmentation:
					return grenadeFragAmount;
				case GrenadeType.Flashbang:
					return grenadeFlashAmount;
				case GrenadeType.Smoke:
					return grenadeSmokeAmount;
				default:
					return 0;
			}
		}

	}

}
