/*
 * Holds one skill's stats and its timing state. Stats start from a preset property, can be
 * overridden from a configuration under keys prefixed with the id, and travel between peers
 * through WriteStats and ReadStats, which must keep the same field order. Update moves the timing
 * each frame: a use that reaches usageTimeLimit locks the skill until gTime is back at 0. Clone is
 * shallow, so copies share the same particle effect objects.
 */
using System;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using Telrerex.Engine.Components;

namespace Telrerex.Engine {
    /// <summary>
    /// A player's skill: its stats (server presets, skills.cfg, sent to the client) and its use on the client
    /// (gTime counts the seconds used up to usageTimeLimit and runs back to 0 while the skill rests).
    /// </summary>
    public class Skill : ICloneable {
        #region Skill Stats
        /// <summary>
        /// Used as the key prefix in ReadStats(Configuration) and sent first on the wire; each
        /// preset sets its own.
        /// </summary>
        public string id = "none";
        public string name = "None";
        public string description = "";
        public bool enabled = true;
        public Vector2 iconSprite = Vector2.Zero;

        /// <summary>
        /// Seconds of use before the skill locks; Update clamps gTime to this value.
        /// </summary>
        public float usageTimeLimit = 1f;
        public bool usageFull = false;
        public bool usageAoe = false;
        public float usageRadius = 0f;
        public bool usageAoeTeam = false;
        public bool usageAoeProximity = false;

        public bool playerInvincible = false;
        public bool playerHealing = false;
        public float playerHealPerSec = 0f;
        public bool playerSupplying = false;
        public float playerSupplyPerSec = 0f;
        public bool playerInvisible = false;
        public bool playerSpeed = false;
        public float playerSpeedFactor = 1f;

        #region Skill Helpers
        /// <summary>
        /// Each get builds a new Skill, so changing one result leaves later ones untouched; fields
        /// not set here keep the defaults above.
        /// </summary>
        public static Skill Shield {
            get {
                return new Skill {
                    id = "shield",
                    name = "Shield",
                    description = "Nothing gets through while it lasts, and nothing gets out either: no shooting behind the shield.",
                    usageTimeLimit = 3f,
                    usageFull = true,
                    playerInvincible = true,
                    iconSprite = new Vector2(64, 0)
                };
            }
        }

        public static Skill Regen {
            get {
                return new Skill {
                    id = "regen",
                    name = "Regeneration",
                    description = "Heals you and the team mates around you, the closer the faster.",
                    usageTimeLimit = 5f,
                    usageAoe = true,
                    usageRadius = 150f,
                    usageAoeTeam = true,
                    usageAoeProximity = true,
                    playerHealing = true,
                    playerHealPerSec = 20f,
                    iconSprite = new Vector2(64, 32)
                };
            }
        }

        public static Skill Resupply {
            get {
                return new Skill {
                    id = "resupply",
                    name = "Resupply",
                    description = "Refills the ammunition of you and the team mates around you, the closer the faster.",
                    usageTimeLimit = 5f,
                    usageAoe = true,
                    usageRadius = 150f,
                    usageAoeTeam = true,
                    usageAoeProximity = true,
                    playerSupplying = true,
                    playerSupplyPerSec = 1f,
                    iconSprite = new Vector2(64, 64)
                };
            }
        }

        public static Skill Invisibility {
            get {
                return new Skill {
                    id = "invisibility",
                    name = "Invisibility",
                    description = "Nobody sees you coming for a few seconds.",
                    usageTimeLimit = 5f,
                    playerInvisible = true,
                    iconSprite = new Vector2(64, 96)
                };
            }
        }
        #endregion
        #endregion

        #region Skill States
        /// <summary>
        /// Sent and read with the stats but not taken from the configuration.
        /// </summary>
        public byte gID = 0;

        public bool gUsing = false;
        public bool gLocked = false;
        public float gTime = 0f;
        public ProjectMercury.ParticleEffect gEffectUseSelf, gEffectUseOthers;

        /// <summary>
        /// Only a skill that makes the player invincible blocks shooting, and only while in use:
        /// Shield in use gives false, Regen in use gives true.
        /// </summary>
        public bool CanShootWeapon {
            get {
                return !(gUsing && playerInvincible);
            }
        }
        #endregion

        /// <summary>
        /// MemberwiseClone copies each field, so the effect references point to the same objects in
        /// both skills.
        /// </summary>
        public object Clone() {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Each key is the id, '_' and the field name, as in "shield_usage_time_limit"; the current
        /// value is the fallback, so a missing key keeps the preset value. iconSprite and gID are
        /// not read here, and the id must be set before this call.
        /// </summary>
        public void ReadStats(Configuration cfg) {
            string keyPrefix = id + "_";
            name = cfg.GetValue(keyPrefix + "name", name, true);
            description = cfg.GetValue(keyPrefix + "description", description, true);
            enabled = cfg.GetBoolean(keyPrefix + "enabled", enabled);
            usageTimeLimit = cfg.GetFloat(keyPrefix + "usage_time_limit", usageTimeLimit);
            usageFull = cfg.GetBoolean(keyPrefix + "usage_full", usageFull);
            usageAoe = cfg.GetBoolean(keyPrefix + "usage_aoe", usageAoe);
            usageRadius = cfg.GetFloat(keyPrefix + "usage_radius", usageRadius);
            usageAoeTeam = cfg.GetBoolean(keyPrefix + "usage_aoe_team", usageAoeTeam);
            usageAoeProximity = cfg.GetBoolean(keyPrefix + "usage_aoe_proximity", usageAoeProximity);
            playerInvincible = cfg.GetBoolean(keyPrefix + "player_invincible", playerInvincible);
            playerHealing = cfg.GetBoolean(keyPrefix + "player_healing", playerHealing);
            playerHealPerSec = cfg.GetFloat(keyPrefix + "player_heal_per_sec", playerHealPerSec);
            playerSupplying = cfg.GetBoolean(keyPrefix + "player_supplying", playerSupplying);
            playerSupplyPerSec = cfg.GetFloat(keyPrefix + "player_supply_per_sec", playerSupplyPerSec);
            playerInvisible = cfg.GetBoolean(keyPrefix + "player_invisible", playerInvisible);
            playerSpeed = cfg.GetBoolean(keyPrefix + "player_speed", playerSpeed);
            playerSpeedFactor = cfg.GetFloat(keyPrefix + "player_speed_factor", playerSpeedFactor);
        }

        /// <summary>
        /// Reads in exactly the order WriteStats writes; a field added to only one of the two
        /// methods shifts every later read.
        /// </summary>
        public void ReadStats(NetIncomingMessage incoming) {
            id = incoming.ReadString();
            gID = incoming.ReadByte();
            name = incoming.ReadString();
            description = incoming.ReadString();
            enabled = incoming.ReadBoolean();
            usageTimeLimit = incoming.ReadFloat();
            usageFull = incoming.ReadBoolean();
            usageAoe = incoming.ReadBoolean();
            usageRadius = incoming.ReadFloat();
            usageAoeTeam = incoming.ReadBoolean();
            usageAoeProximity = incoming.ReadBoolean();
            playerInvincible = incoming.ReadBoolean();
            playerHealing = incoming.ReadBoolean();
            playerHealPerSec = incoming.ReadFloat();
            playerSupplying = incoming.ReadBoolean();
            playerSupplyPerSec = incoming.ReadFloat();
            playerInvisible = incoming.ReadBoolean();
            playerSpeed = incoming.ReadBoolean();
            playerSpeedFactor = incoming.ReadFloat();
            iconSprite = incoming.ReadVector2();
        }

        /// <summary>
        /// The timing fields gUsing, gLocked and gTime are not sent, so a receiver keeps its own.
        /// </summary>
        public void WriteStats(NetOutgoingMessage outgoing) {
            outgoing.Write(id);
            outgoing.Write(gID);
            outgoing.Write(name);
            outgoing.Write(description);
            outgoing.Write(enabled);
            outgoing.Write(usageTimeLimit);
            outgoing.Write(usageFull);
            outgoing.Write(usageAoe);
            outgoing.Write(usageRadius);
            outgoing.Write(usageAoeTeam);
            outgoing.Write(usageAoeProximity);
            outgoing.Write(playerInvincible);
            outgoing.Write(playerHealing);
            outgoing.Write(playerHealPerSec);
            outgoing.Write(playerSupplying);
            outgoing.Write(playerSupplyPerSec);
            outgoing.Write(playerInvisible);
            outgoing.Write(playerSpeed);
            outgoing.Write(playerSpeedFactor);
            outgoing.Write(iconSprite);
        }

        /// <summary>
        /// With usageTimeLimit 3 and delta 0.5, six frames of use bring gTime to 3, which ends use
        /// and sets gLocked; six more frames bring it back to 0 and clear gLocked.
        /// </summary>
        public void Update(float delta) {
            if(gUsing) {
                gTime += delta;
                // Overshoot is cut back to the limit, so the rest after a full use always lasts
                // usageTimeLimit seconds.
                if(gTime >= usageTimeLimit) {
                    gTime = usageTimeLimit;
                    gUsing = false;
                    gLocked = true;
                }
            } else if(gTime > 0) {
                // Math.Max stops gTime at exactly 0, which the equality check below needs to
                // unlock.
                gTime = Math.Max(0, gTime - delta);
                if(gTime == 0) {
                    gLocked = false;
                }
            }
        }

        /// <summary>
        /// Clears only the timing state; the stats stay as they are.
        /// </summary>
        public void Reset() {
            gTime = 0;
            gUsing = false;
            gLocked = false;
        }
    }
}
