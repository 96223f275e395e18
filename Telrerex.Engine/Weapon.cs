/*
 * Models a weapon as a set of tunable stats, a group of preset factory properties, and
 * per-instance firing state that together drive shooting, reloading, switching and spread. A
 * preset is built fresh by a static property, can have its stats overridden from a Configuration
 * keyed by its id, and can be sent over the network with WriteStats and rebuilt on the other side
 * with the matching ReadStats. At runtime Reset fills the ammo, Shoot produces bullets and locks
 * the weapon for a timed interval, and Update must run every frame to count that lock down, decay
 * spread, finish reloads and re-arm bursts. Reload, Switch and Shoot all write the single gTime
 * countdown, so only one timed action is pending at a time.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using Telrerex.Engine.Components;

namespace Telrerex.Engine {
    /// <summary>
    /// Public fields hold the stats; the g-prefixed members further down hold per-instance runtime
    /// state, which changes as the weapon fires, reloads and switches.
    /// </summary>
    public class Weapon : ICloneable {
        #region Weapon Stats
        public WeaponSlot slot;
        public WeaponType type;
        /// <summary>
        /// Only the grenade presets set this; every other preset keeps the enum's default value.
        /// </summary>
        public GrenadeType gren;
        /// <summary>
        /// Read from configuration and carried over the network, but not checked by any firing
        /// logic in this class.
        /// </summary>
        public bool enabled = true;
        /// <summary>
        /// When false and burstFire is off, Shoot clears gCanShoot after every shot, so each
        /// trigger pull yields one shot.
        /// </summary>
        public bool autoFire = true;

        /// <summary>
        /// Carried through configuration and network messages; the firing logic here does not read
        /// it.
        /// </summary>
        public bool blastFire = false;

        /// <summary>
        /// When true, Shoot fires bulletBurst shots spaced by burstInterval, then waits the longer
        /// bulletInterval before the next burst.
        /// </summary>
        public bool burstFire = false;

        /// <summary>
        /// Sets how far the spread sweep moves per bullet: one step of WeaponShootDir when true,
        /// two steps when false.
        /// </summary>
        public bool halfOffset = true;
        /// <summary>
        /// Shots per burst; the gFireBurst setter copies it into the remaining-shot counter when a
        /// burst starts.
        /// </summary>
        public short bulletBurst = 0;

        /// <summary>
        /// Bullets created per trigger pull; each pull uses one round from the magazine however
        /// many bullets it makes.
        /// </summary>
        public short bulletCount = 1;
        /// <summary>
        /// Number of full magazines held in reserve: Reset sets the reserve to bulletRounds *
        /// bulletClips, e.g. 12 * 4 = 48 for the P8.
        /// </summary>
        public short bulletClips = 0;
        /// <summary>
        /// Magazine capacity; it caps gAmmoCurrent on reload and on resupply.
        /// </summary>
        public short bulletRounds = 0;

        /// <summary>
        /// Passed to each Bullet's constructor with bulletSpeed.
        /// </summary>
        public short bulletSize = 0;
        public short bulletMax = 0;

        /// <summary>
        /// Delay between the shots inside one burst, used instead of bulletInterval until the
        /// burst's last shot.
        /// </summary>
        public float burstInterval = 0f;
        /// <summary>
        /// Lower clamp of gSpread, the value Update decays it back to and the value Reset starts it
        /// at.
        /// </summary>
        public float spreadBase = 0f;
        /// <summary>
        /// Rate at which Update lowers gSpread, in spread units per unit of the delta passed in.
        /// </summary>
        public float spreadDecay = 1f;
        /// <summary>
        /// Upper clamp of gSpread and the divisor of gSpreadProgress, so spread reaching spreadTime
        /// means full deviation.
        /// </summary>
        public float spreadTime = 3f;
        /// <summary>
        /// Length of the reload countdown; Shoot, Reload and Switch load it into gTime.
        /// </summary>
        public float reloadTime = 0f;

        public float bulletSpeed = 0f;
        /// <summary>
        /// Lock time after a shot; Switch also uses it as the lower bound of its switch delay.
        /// </summary>
        public float bulletInterval = 0f;
        /// <summary>
        /// Damage and distance values are not read by the firing logic here; they pass through
        /// presets, configuration and network messages.
        /// </summary>
        public float bulletDamageMin = 0f;
        public float bulletDamageMax = 0f;
        public float bulletDistanceMin = 30f;
        public float bulletDistanceMax = 500f;
        /// <summary>
        /// Angle in degrees a bullet at the edge of the sweep deviates at full spread progress.
        /// </summary>
        public float bulletOffsetMax = 1f;
        /// <summary>
        /// Spread added after a shot while standing; bulletOffsetTimeMoving replaces it while
        /// moving, scaled by movingFactor.
        /// </summary>
        public float bulletOffsetTime = 0.5f;
        public float bulletOffsetTimeMoving = 1f;
        /// <summary>
        /// Extra spread added after each bullet of a multi-bullet shot, so later pellets in the
        /// same shot deviate more.
        /// </summary>
        public float bulletOffsetTimeEach = 0.1f;
        /// <summary>
        /// For multi-bullet shots, each bullet's spawn offset X is pushed back by a random amount
        /// up to this value.
        /// </summary>
        public float bulletOffsetVertical = 0f;
        /// <summary>
        /// Deviation in degrees given to bullets fired at the middle of the sweep, signed by the
        /// sweep direction.
        /// </summary>
        public float bulletOffsetMiddle = 4f;
        public float bulletBlastRadius = 0f;

        /// <summary>
        /// lightColor becomes each bullet's color; range and intensity are only carried through
        /// configuration and the network.
        /// </summary>
        public float lightRange = 0f;
        public float lightIntensity = 0f;
        public Color lightColor;

        /// <summary>
        /// Display values only: carried through configuration and network messages but not used in
        /// firing.
        /// </summary>
        public byte graphDamage = 0;
        public byte graphAccuracy = 0;
        public byte graphRateOfFire = 0;

        /// <summary>
        /// Used as the prefix of every configuration key in ReadStats and written first in network
        /// messages.
        /// </summary>
        public string id = "death";
        public string name = "DEATH";
        public string nameShort = "DEATH";
        public string description = "";
        public string cueFire = "Death";
        public string cueImpact = "Impact";
        /// <summary>
        /// ReadStats loads this from the "supply_amount" key.
        /// </summary>
        public float supplyTime = 0.25f;

        /// <summary>
        /// Sent over the network but not read from configuration.
        /// </summary>
        public Vector2 iconSprite = Vector2.Zero;

        #region Weapon Helpers
        /// <summary>
        /// Every preset property returns a new instance on each access, so changing one weapon's
        /// stats or state never touches another's.
        /// </summary>
        public static Weapon P8 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Secondary,
                    type = WeaponType.Pistol,
                    id = "p8",
                    name = "P8 Pistol",
                    nameShort = "P8 Pistol",
                    description = "With decent damage and accuracy, this basic pistol suits your needs perfectly as a backup weapon.",
                    cueFire = "Weapon_P8_fire",
                    autoFire = false,
                    bulletClips = 4,
                    bulletRounds = 12,
                    bulletSize = 4,
                    spreadTime = 2.0f,
                    reloadTime = 1.4f,
                    bulletSpeed = 26f,
                    bulletInterval = 0.23f,
                    bulletDamageMin = 10f,
                    bulletDamageMax = 25f,
                    bulletDistanceMin = 30f,
                    bulletDistanceMax = 275f,
                    bulletOffsetMax = 8f,
                    bulletOffsetTime = 0.4f,
                    bulletOffsetTimeMoving = 0.9f,
                    supplyTime = 0.25f,
                    lightRange = 40f,
                    lightIntensity = 0.6f,
                    lightColor = new Color(255, 255, 255),
                    graphDamage = 65,
                    graphAccuracy = 100,
                    graphRateOfFire = 150,
                    iconSprite = new Vector2(0, 192)
                };
            }
        }

        /// <summary>
        /// Burst preset: with bulletBurst 3 and burstInterval 0.04, three shots leave 0.04 apart
        /// and then the weapon waits 0.4 before the next burst.
        /// </summary>
        public static Weapon M93R2 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Secondary,
                    type = WeaponType.Pistol,
                    id = "m93r2",
                    name = "M93R2 Auto Pistol",
                    nameShort = "M93R2",
                    description = "Unleash a torrent of bullets each time you pull this trigger.",
                    cueFire = "Weapon_P8_fire",
                    autoFire = false,
                    burstFire = true,
                    bulletBurst = 3,
                    bulletClips = 4,
                    bulletRounds = 15,
                    bulletSize = 3,
                    burstInterval = 0.04f,
                    spreadTime = 1.5f,
                    reloadTime = 2.3f,
                    bulletSpeed = 24f,
                    bulletInterval = 0.4f,
                    bulletDamageMin = 8f,
                    bulletDamageMax = 15f,
                    bulletDistanceMin = 20f,
                    bulletDistanceMax = 300f,
                    bulletOffsetMax = 8f,
                    bulletOffsetTime = 0.3f,
                    bulletOffsetTimeMoving = 0.7f,
                    supplyTime = 0.28f,
                    lightRange = 40f,
                    lightIntensity = 0.55f,
                    lightColor = new Color(255, 255, 255),
                    graphDamage = 100,
                    graphAccuracy = 90,
                    graphRateOfFire = 130,
                    iconSprite = new Vector2(32, 192)
                };
            }
        }

        /// <summary>
        /// halfOffset false makes the spread sweep jump two steps per shot, skipping the
        /// half-deflection positions.
        /// </summary>
        public static Weapon MAGNUM {
            get {
                return new Weapon {
                    slot = WeaponSlot.Secondary,
                    type = WeaponType.Revolver,
                    id = "magnum",
                    name = ".44 MAGNUM",
                    nameShort = ".44 MAGNUM",
                    description = "Power on a compact package.",
                    cueFire = "Weapon_Magnum_fire",
                    autoFire = false,
                    halfOffset = false,
                    bulletClips = 3,
                    bulletRounds = 6,
                    bulletSize = 5,
                    spreadTime = 1.9f,
                    reloadTime = 3.7f,
                    bulletSpeed = 25f,
                    bulletInterval = 0.4f,
                    bulletDamageMin = 35f,
                    bulletDamageMax = 100f,
                    bulletDistanceMin = 25f,
                    bulletDistanceMax = 200f,
                    bulletOffsetMax = 20f,
                    bulletOffsetTime = 0.5f,
                    bulletOffsetTimeMoving = 0.9f,
                    supplyTime = 0.65f,
                    lightRange = 40f,
                    lightIntensity = 0.6f,
                    lightColor = new Color(255, 255, 255),
                    graphDamage = 170,
                    graphAccuracy = 65,
                    graphRateOfFire = 90,
                    iconSprite = new Vector2(64, 192)
                };
            }
        }

        public static Weapon PP300 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.SMG,
                    id = "pp300",
                    name = "PP-300 Flurry Maker",
                    nameShort = "PP-300",
                    description = "The PP-300 is a suitable weapon for close-quarters fast combat. Mind the accuracy, though.",
                    cueFire = "Weapon_PP300_fire",
                    bulletClips = 5,
                    bulletRounds = 35,
                    bulletSize = 4,
                    spreadTime = 1.0f,
                    reloadTime = 2.8f,
                    bulletSpeed = 29f,
                    bulletInterval = 0.07f,
                    bulletDamageMin = 6f,
                    bulletDamageMax = 13f,
                    bulletDistanceMin = 30f,
                    bulletDistanceMax = 310f,
                    bulletOffsetMax = 14f,
                    bulletOffsetTime = 0.2f,
                    bulletOffsetTimeMoving = 0.5f,
                    supplyTime = 0.13f,
                    lightRange = 85f,
                    lightIntensity = 0.75f,
                    lightColor = new Color(0, 150, 255),
                    graphDamage = 30,
                    graphAccuracy = 60,
                    graphRateOfFire = 190,
                    iconSprite = new Vector2(32, 64)
                };
            }
        }

        public static Weapon UMP90 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.SMG,
                    id = "ump90",
                    name = "UMP-90 Submachine Gun",
                    description = "The UMP-90 is the perfect package of full-auto fire and consistant damage.",
                    nameShort = "UMP-90",
                    cueFire = "Weapon_UMP90_fire",
                    bulletClips = 6,
                    bulletRounds = 26,
                    bulletSize = 5,
                    spreadTime = 1.4f,
                    reloadTime = 2.0f,
                    bulletSpeed = 27.5f,
                    bulletInterval = 0.09f,
                    bulletDamageMin = 7f,
                    bulletDamageMax = 18f,
                    bulletDistanceMin = 28f,
                    bulletDistanceMax = 450f,
                    bulletOffsetMax = 16f,
                    bulletOffsetTime = 0.28f,
                    bulletOffsetTimeMoving = 0.56f,
                    supplyTime = 0.15f,
                    lightRange = 100f,
                    lightIntensity = 0.75f,
                    lightColor = new Color(0, 80, 255),
                    graphDamage = 50,
                    graphAccuracy = 70,
                    graphRateOfFire = 175,
                    iconSprite = new Vector2(0, 64)
                };
            }
        }

        /// <summary>
        /// Fires 6 pellets per pull from a 2-round magazine; bulletOffsetMiddle 0 gives centre
        /// pellets no extra deviation.
        /// </summary>
        public static Weapon SAIGA {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.Shotgun,
                    id = "saiga",
                    name = "SAIGA-6 Scattergun",
                    nameShort = "SAIGA-6",
                    description = "Are you a parent who has an untouchable daughter? This shotgun will send their pseudo-boyfriends' asses up to the moon.",
                    cueFire = "Weapon_SAIGA_fire",
                    autoFire = false,
                    bulletCount = 6,
                    bulletClips = 9,
                    bulletRounds = 2,
                    bulletSize = 5,
                    spreadBase = 0.5f,
                    spreadTime = 2.9f,
                    reloadTime = 2.0f,
                    bulletSpeed = 16f,
                    bulletInterval = 0.2f,
                    bulletDamageMin = 10f,
                    bulletDamageMax = 16f,
                    bulletDistanceMin = 35f,
                    bulletDistanceMax = 300f,
                    bulletOffsetMax = 20f,
                    bulletOffsetTime = 0.35f,
                    bulletOffsetTimeMoving = 0.7f,
                    bulletOffsetTimeEach = 0.15f,
                    bulletOffsetVertical = 25f,
                    bulletOffsetMiddle = 0f,
                    supplyTime = 0.75f,
                    lightRange = 80f,
                    lightIntensity = 0.6f,
                    lightColor = new Color(140, 25, 255),
                    graphDamage = 140,
                    graphAccuracy = 25,
                    graphRateOfFire = 50,
                    iconSprite = new Vector2(0, 96)
                };
            }
        }

        /// <summary>
        /// Four pellets per pull: the per-pellet spread of 0.15 adds 0.6 inside one shot, then 0.4
        /// more after it while standing, clamped at 2.5.
        /// </summary>
        public static Weapon SPAS9 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.Shotgun,
                    id = "spas9",
                    name = "SPAS-9 Shotgun",
                    nameShort = "SPAS-9",
                    description = "Try to get close to this, and suffer the wrath of five close pellets of optimal close-ranged shotgun accuracy.",
                    cueFire = "Weapon_SPAS9_fire",
                    autoFire = false,
                    bulletCount = 4,
                    bulletClips = 6,
                    bulletRounds = 5,
                    bulletSize = 4,
                    spreadBase = 0.3f,
                    spreadTime = 2.5f,
                    reloadTime = 4.4f,
                    bulletSpeed = 18f,
                    bulletInterval = 0.45f,
                    bulletDamageMin = 5f,
                    bulletDamageMax = 15f,
                    bulletDistanceMin = 20f,
                    bulletDistanceMax = 300f,
                    bulletOffsetMax = 15f,
                    bulletOffsetTime = 0.4f,
                    bulletOffsetTimeMoving = 0.8f,
                    bulletOffsetTimeEach = 0.15f,
                    bulletOffsetVertical = 22f,
                    bulletOffsetMiddle = 0f,
                    supplyTime = 0.45f,
                    lightRange = 70f,
                    lightIntensity = 0.6f,
                    lightColor = new Color(160, 80, 255),
                    graphDamage = 90,
                    graphAccuracy = 50,
                    graphRateOfFire = 100,
                    iconSprite = new Vector2(32, 96)
                };
            }
        }

        public static Weapon C500 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.Rifle,
                    id = "c500",
                    name = "C500 Assault Rifle",
                    description = "The C500 was conceived for the future soldier who likes to kick ass.",
                    nameShort = "C500 AR",
                    cueFire = "Weapon_C500_fire",
                    bulletClips = 4,
                    bulletRounds = 30,
                    bulletSize = 6,
                    spreadTime = 1.5f,
                    reloadTime = 3.2f,
                    bulletSpeed = 19f,
                    bulletInterval = 0.14f,
                    bulletDamageMin = 8f,
                    bulletDamageMax = 23f,
                    bulletDistanceMin = 50f,
                    bulletDistanceMax = 700f,
                    bulletOffsetMax = 9f,
                    bulletOffsetTime = 0.3f,
                    bulletOffsetTimeMoving = 0.6f,
                    supplyTime = 0.12f,
                    lightRange = 100f,
                    lightIntensity = 0.5f,
                    lightColor = new Color(255, 255, 190),
                    graphDamage = 80,
                    graphAccuracy = 85,
                    graphRateOfFire = 70,
                    iconSprite = new Vector2(32, 0)
                };
            }
        }

        /// <summary>
        /// Three-round burst with 0.05 between rounds and 0.45 after the last one.
        /// </summary>
        public static Weapon C550b {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.Rifle,
                    id = "c550b",
                    name = "C550b Burst Monster",
                    description = "The C550b was conceived for the masochist who likes to take bullets to the face.",
                    nameShort = "C550b",
                    cueFire = "Weapon_C550b_fire",
                    burstFire = true,
                    bulletBurst = 3,
                    bulletClips = 4,
                    bulletRounds = 30,
                    bulletSize = 5,
                    burstInterval = 0.05f,
                    spreadTime = 1.3f,
                    reloadTime = 3.04f,
                    bulletSpeed = 23f,
                    bulletInterval = 0.45f,
                    bulletDamageMin = 8f,
                    bulletDamageMax = 19f,
                    bulletDistanceMin = 50f,
                    bulletDistanceMax = 650f,
                    bulletOffsetMax = 11f,
                    bulletOffsetTime = 0.2f,
                    bulletOffsetTimeMoving = 0.5f,
                    supplyTime = 0.12f,
                    lightRange = 90f,
                    lightIntensity = 0.65f,
                    lightColor = new Color(255, 224, 190),
                    graphDamage = 65,
                    graphAccuracy = 90,
                    graphRateOfFire = 60,
                    iconSprite = new Vector2(0, 128)
                };
            }
        }

        public static Weapon MG100 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.LMG,
                    id = "mg100",
                    name = "MG-100 Heavy Fire",
                    description = "Need a weapon with serious power? The MG-100 Heavy Fire has good damage for long-range engagements, at the cost of fire-rate.",
                    nameShort = "MG-100",
                    cueFire = "Weapon_MG100_fire",
                    bulletClips = 4,
                    bulletRounds = 36,
                    bulletSize = 8,
                    spreadTime = 2.5f,
                    reloadTime = 4.0f,
                    bulletSpeed = 28f,
                    bulletInterval = 0.2f,
                    bulletDamageMin = 10f,
                    bulletDamageMax = 25f,
                    bulletDistanceMin = 30f,
                    bulletDistanceMax = 900f,
                    bulletOffsetMax = 9f,
                    bulletOffsetTime = 0.3f,
                    bulletOffsetTimeMoving = 0.65f,
                    supplyTime = 0.08f,
                    lightRange = 100f,
                    lightIntensity = 0.6f,
                    lightColor = new Color(164, 255, 64),
                    graphDamage = 115,
                    graphAccuracy = 100,
                    graphRateOfFire = 35,
                    iconSprite = new Vector2(0, 32)
                };
            }
        }

        /// <summary>
        /// Reserve at Reset is 52 * 2 = 104 rounds on top of a full 52-round magazine.
        /// </summary>
        public static Weapon MG110 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.LMG,
                    id = "mg110",
                    name = "MG-110 Fast Fire",
                    description = "Need a weapon with blazing speed? The MG-110 Fast Fire has a good fire-rate for long-range clutches, at the cost of some damage and accuracy.",
                    nameShort = "MG-110",
                    cueFire = "Weapon_MG110_fire",
                    bulletClips = 2,
                    bulletRounds = 52,
                    bulletSize = 4,
                    spreadTime = 2.9f,
                    reloadTime = 6.0f,
                    bulletSpeed = 25f,
                    bulletInterval = 0.10f,
                    bulletDamageMin = 5f,
                    bulletDamageMax = 16f,
                    bulletDistanceMin = 10f,
                    bulletDistanceMax = 680f,
                    bulletOffsetMax = 10f,
                    bulletOffsetTime = 0.2f,
                    bulletOffsetTimeMoving = 0.5f,
                    supplyTime = 0.06f,
                    lightRange = 90f,
                    lightIntensity = 0.6f,
                    lightColor = new Color(64, 255, 64),
                    graphDamage = 55,
                    graphAccuracy = 90,
                    graphRateOfFire = 125,
                    iconSprite = new Vector2(32, 32)
                };
            }
        }

        /// <summary>
        /// A standing shot adds 4.0 spread against a spreadTime of 5.0, so one shot brings progress
        /// to at least 0.8.
        /// </summary>
        public static Weapon S40 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.Rifle,
                    id = "s40",
                    name = "S-40 Destroyer",
                    nameShort = "S-40",
                    description = "Get close to this weapon. Feel it. Lick it. BAMMM, you have no tongue. The Destroyer will one-shot anyone who dares crossing it.",
                    cueFire = "Weapon_S40_fire",
                    autoFire = false,
                    halfOffset = false,
                    bulletClips = 6,
                    bulletRounds = 6,
                    bulletSize = 11,
                    spreadTime = 5.0f,
                    reloadTime = 4.0f,
                    bulletSpeed = 28f,
                    bulletInterval = 1.2f,
                    bulletDamageMin = 70,
                    bulletDamageMax = 100,
                    bulletDistanceMin = 35f,
                    bulletDistanceMax = 650f,
                    bulletOffsetMax = 20f,
                    bulletOffsetTime = 4.0f,
                    bulletOffsetTimeMoving = 5.0f,
                    supplyTime = 0.35f,
                    lightRange = 175f,
                    lightIntensity = 0.7f,
                    lightColor = new Color(240, 96, 32),
                    graphDamage = 165,
                    graphAccuracy = 60,
                    graphRateOfFire = 15,
                    iconSprite = new Vector2(32, 128)
                };
            }
        }

        public static Weapon RPG2 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.Launcher,
                    id = "rpg2",
                    name = "RPG-2 Blaster",
                    nameShort = "RPG-2",
                    description = "RPG-2 BLASTER WILL BLAST YOU!",
                    cueFire = "Weapon_RPG2_fire",
                    cueImpact = "Weapon_RPG9_impact",
                    autoFire = false,
                    blastFire = true,
                    halfOffset = false,
                    bulletClips = 4,
                    bulletRounds = 3,
                    bulletSize = 8,
                    spreadTime = 4.0f,
                    reloadTime = 3.95f,
                    bulletSpeed = 19f,
                    bulletInterval = 0.45f,
                    bulletDamageMin = 0f,
                    bulletDamageMax = 70f,
                    bulletOffsetMax = 7f,
                    bulletOffsetTime = 2.6f,
                    bulletOffsetTimeMoving = 3.7f,
                    bulletBlastRadius = 200f,
                    supplyTime = 0.7f,
                    lightRange = 150f,
                    lightIntensity = 0.8f,
                    lightColor = new Color(190, 70, 80),
                    graphDamage = 125,
                    graphAccuracy = 30,
                    graphRateOfFire = 30,
                    iconSprite = new Vector2(32, 160)
                };
            }
        }

        /// <summary>
        /// One-round magazine, so each shot empties it and Shoot switches straight to the 2.5
        /// reload timer; spreadBase 3 of 12 keeps progress at 0.25 or more.
        /// </summary>
        public static Weapon RPG9 {
            get {
                return new Weapon {
                    slot = WeaponSlot.Primary,
                    type = WeaponType.Launcher,
                    id = "rpg9",
                    name = "RPG-9 Vaporizer",
                    nameShort = "RPG-9",
                    description = "RPG-9 VAPORIZER WILL VAPORIZE YOU!",
                    cueFire = "Weapon_RPG9_fire",
                    cueImpact = "Weapon_RPG9_impact",
                    autoFire = false,
                    blastFire = true,
                    halfOffset = false,
                    bulletClips = 6,
                    bulletRounds = 1,
                    bulletSize = 18,
                    spreadBase = 3.0f,
                    spreadTime = 12.0f,
                    reloadTime = 2.5f,
                    bulletSpeed = 18f,
                    bulletDamageMin = 0f,
                    bulletDamageMax = 125f,
                    bulletOffsetMax = 22f,
                    bulletOffsetTime = 6.0f,
                    bulletOffsetTimeMoving = 9.0f,
                    bulletBlastRadius = 200f,
                    supplyTime = 1.0f,
                    lightRange = 150f,
                    lightIntensity = 0.8f,
                    lightColor = new Color(255, 0, 0),
                    graphDamage = 185,
                    graphAccuracy = 35,
                    graphRateOfFire = 5,
                    iconSprite = new Vector2(0, 160)
                };
            }
        }

        /// <summary>
        /// Grenade presets set gren and leave bulletRounds and bulletClips at 0, so Reset gives
        /// them 0 rounds unless unlimited is requested.
        /// </summary>
        public static Weapon FragGrenade {
            get {
                return new Weapon {
                    slot = WeaponSlot.Grenade,
                    type = WeaponType.Grenade,
                    gren = GrenadeType.Fragmentation,
                    id = "frag",
                    name = "Frag Grenade",
                    nameShort = "FRAG GRENADE",
                    description = "Throw it, wait, and watch how chaos erupts. It will blow you to bits. *slurp*",
                    cueFire = "Weapon_RPG9_impact",
                    blastFire = true,
                    bulletSize = 4,
                    spreadBase = 1.5f,
                    spreadTime = 1f,
                    reloadTime = 1.6f,
                    bulletSpeed = 14f,
                    bulletDamageMax = 120f,
                    bulletBlastRadius = 200f,
                    supplyTime = 2.0f,
                    lightRange = 10f,
                    lightIntensity = 0.8f,
                    lightColor = Color.Red,
                    iconSprite = new Vector2(64, 224)
                };
            }
        }

        public static Weapon FlashGrenade {
            get {
                return new Weapon {
                    slot = WeaponSlot.Grenade,
                    type = WeaponType.Grenade,
                    gren = GrenadeType.Flashbang,
                    id = "flash",
                    name = "Flashbang Grenade",
                    nameShort = "FLASH GRENADE",
                    description = "Throw it and see a really bright light. It might be Death calling, but you're crazy, so you're not so sure.",
                    cueFire = "Weapon_FLASH_fire",
                    bulletSize = 4,
                    spreadBase = 1.5f,
                    spreadTime = 1.5f,
                    reloadTime = 1.7f,
                    bulletSpeed = 10f,
                    bulletInterval = 5.0f,
                    bulletBlastRadius = 400f,
                    supplyTime = 1.5f,
                    lightRange = 10f,
                    lightIntensity = 0.7f,
                    lightColor = new Color(145, 216, 180),
                    iconSprite = new Vector2(96, 224)
                };
            }
        }

        public static Weapon SmokeGrenade {
            get {
                return new Weapon {
                    slot = WeaponSlot.Grenade,
                    type = WeaponType.Grenade,
                    gren = GrenadeType.Smoke,
                    id = "smoke",
                    name = "Smoke Grenade",
                    nameShort = "SMOKE GRENADE",
                    description = "Throw it and cast a storm. It won't rain (yet), but it will cloud your judgement. And pretty much everything else.",
                    cueFire = "Weapon_SMOKE_fire",
                    bulletSize = 4,
                    spreadBase = 1.5f,
                    spreadTime = 1.2f,
                    reloadTime = 2.0f,
                    bulletSpeed = 9f,
                    bulletBlastRadius = 400f,
                    supplyTime = 1.25f,
                    lightRange = 10f,
                    lightIntensity = 0.7f,
                    lightColor = new Color(224, 224, 224),
                    iconSprite = new Vector2(128, 224)
                };
            }
        }

        /// <summary>
        /// The only preset that assigns gID, setting it to 255; all other stats keep their field
        /// defaults.
        /// </summary>
        public static Weapon Melee {
            get {
                return new Weapon {
                    gID = 255,
                    id = "melee",
                    name = "Melee",
                    nameShort = "Melee"
                };
            }
        }
        #endregion
        #endregion

        #region Weapon States
        /// <summary>
        /// Copied into each bullet's weapon field by Shoot and sent first after the id over the
        /// network.
        /// </summary>
        public byte gID = 0;

        /// <summary>
        /// Rounds in the magazine and rounds in reserve; a reserve of -1, set by Reset when
        /// unlimited, makes reloads refill without drawing it down.
        /// </summary>
        public int gAmmoCurrent = 0;
        public int gAmmoRemaining = 0;
        /// <summary>
        /// While true, Update counts gTime down and reports false until it expires.
        /// </summary>
        public bool gLocked = false;
        /// <summary>
        /// Firing gate for callers; Shoot clears it for semi-auto shots, burst starts, empty
        /// weapons and automatic reloads, and Reload, Switch and Reset set it.
        /// </summary>
        public bool gCanShoot = false;
        public bool gReloading = false;
        /// <summary>
        /// Requires both a full magazine and a reserve of exactly rounds * clips, so the unlimited
        /// reserve of -1 is never full.
        /// </summary>
        public bool gAmmoFull {
            get {
                return (gAmmoCurrent == bulletRounds) && (gAmmoRemaining == bulletRounds * bulletClips);
            }
        }
        /// <summary>
        /// True only when magazine and reserve are both zero; the -1 unlimited reserve never counts
        /// as empty.
        /// </summary>
        public bool gAmmoEmpty {
            get {
                return gAmmoCurrentEmpty && gAmmoRemainingEmpty;
            }
        }
        public bool gAmmoCurrentEmpty {
            get {
                return gAmmoCurrent == 0;
            }
        }
        public bool gAmmoRemainingEmpty {
            get {
                return gAmmoRemaining == 0;
            }
        }

        /// <summary>
        /// Shared countdown for every lock: fire interval, burst interval, reload, switch delay or
        /// the empty-weapon delay.
        /// </summary>
        private float gTime = 0f;
        /// <summary>
        /// Backing value of gSpread, kept between spreadBase and spreadTime by the setter.
        /// </summary>
        private float gTimeSpread = 0f;
        /// <summary>
        /// Current position of the back-and-forth spread sweep that Shoot steps through, one move
        /// per bullet.
        /// </summary>
        private WeaponShootDir gSpreadDir = WeaponShootDir.Middle;
        /// <summary>
        /// Sweep direction: true moves upward through the WeaponShootDir values, false downward;
        /// reaching LeftFull or RightFull flips it.
        /// </summary>
        private bool gSpreadDirFw = true;
        
        private bool _gFreshlyReloaded = false;
        /// <summary>
        /// Read-once flag: the getter returns the value and clears it, so only the first reader
        /// after a reload sees true.
        /// </summary>
        public bool gFreshlyReloaded {
            get {
                bool v = _gFreshlyReloaded;
                _gFreshlyReloaded = false;
                return v;
            }
            set {
                _gFreshlyReloaded = value;
            }
        }
        /// <summary>
        /// Ratio of the remaining countdown to reloadTime, falling from 1 to 0 during a reload; it
        /// reads gTime whatever set the lock.
        /// </summary>
        public float gReloadProgress {
            get {
                return gTime / reloadTime;
            }
        }
        
        private bool _gFireBurst = false;
        /// <summary>
        /// Shots still to fire in the current burst; set by the gFireBurst setter and decremented
        /// by Shoot.
        /// </summary>
        private int _gFireBurstRemaining = 0;
        /// <summary>
        /// The getter is read-once like gFreshlyReloaded; the setter also loads bulletBurst into
        /// the remaining count on true and clears it on false.
        /// </summary>
        public bool gFireBurst {
            get {
                bool v = _gFireBurst;
                _gFireBurst = false;
                return v;
            }
            set {
                _gFireBurst = value;
                _gFireBurstRemaining = value ? bulletBurst : 0;
            }
        }
        /// <summary>
        /// Every write goes through the clamp, so adding spread in Shoot or decaying it in Update
        /// cannot leave the [spreadBase, spreadTime] range.
        /// </summary>
        public float gSpread {
            get {
                return gTimeSpread;
            }
            set {
                gTimeSpread = MathHelper.Clamp(value, spreadBase, spreadTime);
                // With no spread left, the sweep restarts at the middle position.
                if(gTimeSpread <= 0) {
                    gSpreadDir = WeaponShootDir.Middle;
                }
            }
        }
        /// <summary>
        /// Spread as a fraction of spreadTime; the setter maps a fraction back, e.g. 0.5 with
        /// spreadTime 2.0 gives gSpread 1.0.
        /// </summary>
        public float gSpreadProgress {
            get {
                return gSpread / spreadTime;
            }
            set {
                gSpread = spreadTime * value;
            }
        }
        /// <summary>
        /// Maximum deviation in degrees at the current spread, e.g. progress 0.5 times
        /// bulletOffsetMax 8 gives 4.
        /// </summary>
        public float gSpreadAmount {
            get {
                return gSpreadProgress * bulletOffsetMax;
            }
        }
        #endregion

        /// <summary>
        /// MemberwiseClone copies all fields, runtime state included; since every field is a value
        /// type or an immutable string, the copy changes independently.
        /// </summary>
        public object Clone() {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Each key is the id plus "_" plus a stat name, and the current value is the default, so
        /// keys that are absent leave the preset's value in place; id must be set first.
        /// </summary>
        public void ReadStats(Configuration cfg) {
            string keyPrefix = id + "_";
            name = cfg.GetValue(keyPrefix + "name", name, true);
            nameShort = cfg.GetValue(keyPrefix + "name_short", nameShort, true);
            description = cfg.GetValue(keyPrefix + "description", description, true);
            enabled = cfg.GetBoolean(keyPrefix + "enabled", enabled);
            autoFire = cfg.GetBoolean(keyPrefix + "auto_fire", autoFire);

            blastFire = cfg.GetBoolean(keyPrefix + "blast_fire", blastFire);

            burstFire = cfg.GetBoolean(keyPrefix + "burst_fire", burstFire);

            halfOffset = cfg.GetBoolean(keyPrefix + "half_offset", halfOffset);
            spreadBase = cfg.GetFloat(keyPrefix + "spread_base", spreadBase);
            spreadDecay = cfg.GetFloat(keyPrefix + "spread_decay", spreadDecay);
            spreadTime = cfg.GetFloat(keyPrefix + "spread_time", spreadTime);
            reloadTime = cfg.GetFloat(keyPrefix + "reload_time", reloadTime);
            burstInterval = cfg.GetFloat(keyPrefix + "burst_interval", burstInterval);
            bulletBurst = cfg.GetShort(keyPrefix + "bullet_burst", bulletBurst);
            bulletCount = cfg.GetShort(keyPrefix + "bullet_count", bulletCount);
            bulletClips = cfg.GetShort(keyPrefix + "bullet_clips", bulletClips);
            bulletRounds = cfg.GetShort(keyPrefix + "bullet_rounds", bulletRounds);
            bulletInterval = cfg.GetFloat(keyPrefix + "bullet_interval", bulletInterval);
            bulletOffsetMax = cfg.GetFloat(keyPrefix + "bullet_offset_max", bulletOffsetMax);
            bulletOffsetTime = cfg.GetFloat(keyPrefix + "bullet_offset_time", bulletOffsetTime);
            bulletOffsetTimeMoving = cfg.GetFloat(keyPrefix + "bullet_offset_time_moving", bulletOffsetTimeMoving);
            bulletOffsetTimeEach = cfg.GetFloat(keyPrefix + "bullet_offset_time_each", bulletOffsetTimeEach);
            bulletOffsetVertical = cfg.GetFloat(keyPrefix + "bullet_offset_vertical", bulletOffsetVertical);
            bulletOffsetMiddle = cfg.GetFloat(keyPrefix + "bullet_offset_middle", bulletOffsetMiddle);
            bulletSpeed = cfg.GetFloat(keyPrefix + "bullet_speed", bulletSpeed);
            bulletDamageMin = cfg.GetFloat(keyPrefix + "bullet_damage_min", bulletDamageMin);
            bulletDamageMax = cfg.GetFloat(keyPrefix + "bullet_damage_max", bulletDamageMax);
            bulletDistanceMin = cfg.GetFloat(keyPrefix + "bullet_distance_min", bulletDistanceMin);
            bulletDistanceMax = cfg.GetFloat(keyPrefix + "bullet_distance_max", bulletDistanceMax);
            bulletBlastRadius = cfg.GetFloat(keyPrefix + "bullet_blast_radius", bulletBlastRadius);
            bulletSize = cfg.GetShort(keyPrefix + "bullet_size", bulletSize);
            // The key name differs from the field name; this is the key the stat is stored under.
            supplyTime = cfg.GetFloat(keyPrefix + "supply_amount", supplyTime);
            // The light colour is rebuilt from three byte keys, each defaulting to the current
            // component; the three-component constructor makes it opaque.
            byte r = 0, g = 0, b = 0;
            r = cfg.GetByte(keyPrefix + "light_color_r", lightColor.R);
            g = cfg.GetByte(keyPrefix + "light_color_g", lightColor.G);
            b = cfg.GetByte(keyPrefix + "light_color_b", lightColor.B);
            lightColor = new Color(r, g, b);
            lightRange = cfg.GetFloat(keyPrefix + "light_range", lightRange);
            lightIntensity = cfg.GetFloat(keyPrefix + "light_intensity", lightIntensity);
            graphDamage = cfg.GetByte(keyPrefix + "graph_damage", graphDamage);
            graphAccuracy = cfg.GetByte(keyPrefix + "graph_accuracy", graphAccuracy);
            graphRateOfFire = cfg.GetByte(keyPrefix + "graph_rate_of_fire", graphRateOfFire);
        }

        /// <summary>
        /// Reads fields in exactly the order WriteStats writes them; Lidgren messages carry no
        /// field tags, so any change in order or type must be made in both methods.
        /// </summary>
        public void ReadStats(NetIncomingMessage incoming) {
            id = incoming.ReadString();
            gID = incoming.ReadByte();
            slot = (WeaponSlot)incoming.ReadByte();
            type = (WeaponType)incoming.ReadByte();
            gren = (GrenadeType)incoming.ReadByte();
            name = incoming.ReadString();
            nameShort = incoming.ReadString();
            description = incoming.ReadString();
            cueFire = incoming.ReadString();
            cueImpact = incoming.ReadString();
            enabled = incoming.ReadBoolean();
            autoFire = incoming.ReadBoolean();
            blastFire = incoming.ReadBoolean();
            burstFire = incoming.ReadBoolean();
            halfOffset = incoming.ReadBoolean();
            spreadBase = incoming.ReadFloat();
            spreadDecay = incoming.ReadFloat();
            spreadTime = incoming.ReadFloat();
            reloadTime = incoming.ReadFloat();
            burstInterval = incoming.ReadFloat();
            bulletBurst = incoming.ReadInt16();
            bulletCount = incoming.ReadInt16();
            bulletClips = incoming.ReadInt16();
            bulletRounds = incoming.ReadInt16();
            bulletInterval = incoming.ReadFloat();
            bulletOffsetMax = incoming.ReadFloat();
            bulletOffsetTime = incoming.ReadFloat();
            bulletOffsetTimeMoving = incoming.ReadFloat();
            bulletOffsetTimeEach = incoming.ReadFloat();
            bulletOffsetVertical = incoming.ReadFloat();
            bulletOffsetMiddle = incoming.ReadFloat();
            bulletSpeed = incoming.ReadFloat();
            bulletDamageMin = incoming.ReadFloat();
            bulletDamageMax = incoming.ReadFloat();
            bulletDistanceMin = incoming.ReadFloat();
            bulletDistanceMax = incoming.ReadFloat();
            bulletBlastRadius = incoming.ReadFloat();
            bulletSize = incoming.ReadInt16();
            supplyTime = incoming.ReadFloat();
            // Components are set one at a time on the field, so the colour's alpha keeps its
            // previous value.
            lightColor.R = incoming.ReadByte();
            lightColor.G = incoming.ReadByte();
            lightColor.B = incoming.ReadByte();
            lightRange = incoming.ReadFloat();
            lightIntensity = incoming.ReadFloat();
            graphDamage = incoming.ReadByte();
            graphAccuracy = incoming.ReadByte();
            graphRateOfFire = incoming.ReadByte();
            iconSprite = incoming.ReadVector2();

        }

        /// <summary>
        /// Sends the id, gID and every stat in a fixed order that ReadStats mirrors; runtime ammo,
        /// lock and spread state are not sent.
        /// </summary>
        public void WriteStats(NetOutgoingMessage outgoing) {
            outgoing.Write(id);
            outgoing.Write(gID);
            outgoing.Write((byte)slot);
            outgoing.Write((byte)type);
            outgoing.Write((byte)gren);
            outgoing.Write(name);
            outgoing.Write(nameShort);
            outgoing.Write(description);
            outgoing.Write(cueFire);
            outgoing.Write(cueImpact);
            outgoing.Write(enabled);
            outgoing.Write(autoFire);
            outgoing.Write(blastFire);
            outgoing.Write(burstFire);
            outgoing.Write(halfOffset);
            outgoing.Write(spreadBase);
            outgoing.Write(spreadDecay);
            outgoing.Write(spreadTime);
            outgoing.Write(reloadTime);
            outgoing.Write(burstInterval);
            outgoing.Write(bulletBurst);
            outgoing.Write(bulletCount);
            outgoing.Write(bulletClips);
            outgoing.Write(bulletRounds);
            outgoing.Write(bulletInterval);
            outgoing.Write(bulletOffsetMax);
            outgoing.Write(bulletOffsetTime);
            outgoing.Write(bulletOffsetTimeMoving);
            outgoing.Write(bulletOffsetTimeEach);
            outgoing.Write(bulletOffsetVertical);
            outgoing.Write(bulletOffsetMiddle);
            outgoing.Write(bulletSpeed);
            outgoing.Write(bulletDamageMin);
            outgoing.Write(bulletDamageMax);
            outgoing.Write(bulletDistanceMin);
            outgoing.Write(bulletDistanceMax);
            outgoing.Write(bulletBlastRadius);
            outgoing.Write(bulletSize);
            outgoing.Write(supplyTime);
            outgoing.Write(lightColor.R);
            outgoing.Write(lightColor.G);
            outgoing.Write(lightColor.B);
            outgoing.Write(lightRange);
            outgoing.Write(lightIntensity);
            outgoing.Write(graphDamage);
            outgoing.Write(graphAccuracy);
            outgoing.Write(graphRateOfFire);
            outgoing.Write(iconSprite);
        }

        /// <summary>
        /// Call once per frame: decays spread, then, if locked, counts gTime down; returns true
        /// when the weapon is free or its lock ran out this call, false while still waiting.
        /// </summary>
        public bool Update(float delta) {
            // Spread only decays above spreadBase, and Math.Max stops it at the base.
            if(gSpread > spreadBase) {
                gSpread = Math.Max(spreadBase, gSpread - (delta * spreadDecay));
            }

            // When the countdown ends, the pending action is completed and the lock is released in
            // the same call.
            if(gLocked) {
                gTime -= delta;
                if(gTime <= 0) {
                    if(gReloading) {
                        gReloading = false;
                        // Set through the property so the read-once flag is raised for whoever
                        // checks it next.
                        gFreshlyReloaded = true;
                        // Unlimited reserve: the magazine is refilled and the -1 sentinel stays.
                        if(gAmmoRemaining == -1) {
                            gAmmoCurrent = bulletRounds;
                        } else {
                            // Example with 12 rounds, 3 loaded, 20 in reserve: rem 9, tot 23, so
                            // the magazine becomes 12 and the reserve 11; with only 5 in reserve,
                            // tot 8 goes in and the reserve hits 0.
                            int br = bulletRounds;
                            int rem = bulletRounds - gAmmoCurrent;
                            int tot = gAmmoCurrent + gAmmoRemaining;
                            if(tot < br) {
                                gAmmoCurrent = tot;
                                gAmmoRemaining = 0;
                            } else {
                                gAmmoCurrent = br;
                                gAmmoRemaining -= rem;
                            }
                        }
                    } else if(_gFireBurstRemaining > 0) {
                        // Assigned to the backing field so the remaining burst count is kept;
                        // going through the setter would reload it to bulletBurst.
                        _gFireBurst = true;
                    }
                    gLocked = false;
                    gTime = 0;
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a timed reload and returns true; the rounds are moved by Update once reloadTime
        /// runs out, not here.
        /// </summary>
        public bool Reload() {
            if(!gReloading) {
                // Refuses when there is no reserve, the magazine is already full or a burst is
                // under way; the -1 unlimited reserve does not count as empty.
                if(gAmmoRemainingEmpty || gAmmoCurrent >= bulletRounds || _gFireBurstRemaining > 0) {
                    return false;
                }
                gLocked = true;
                gCanShoot = true;
                gReloading = true;
                gTime = reloadTime;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the delay of bringing this weapon out: a reload survives only if the magazine is
        /// empty, and then it restarts from the full reloadTime.
        /// </summary>
        public void Switch() {
            if(gReloading && gAmmoCurrent > 0) {
                gReloading = false;
            }
            // The delay is at least WEAPON_SWITCH_TIME and at least bulletInterval, plus
            // reloadTime when the reload survived; time already spent reloading is not kept.
            gTime = Math.Max(Consts.WEAPON_SWITCH_TIME, bulletInterval) + (gReloading ? reloadTime : 0);
            gLocked = true;
            gCanShoot = true;
        }

        /// <summary>
        /// Puts the weapon back to its starting state; alive gives a full magazine and a full
        /// reserve (or -1 if unlimited), otherwise all zeros and no firing.
        /// </summary>
        public void Reset(bool alive = true, bool unlimited = false) {
            gTime = 0;
            gLocked = false;
            gSpread = spreadBase;
            gCanShoot = alive;
            gReloading = false;
            // Using the setter also clears the remaining burst count.
            gFireBurst = false;
            gAmmoCurrent = alive ? bulletRounds : 0;
            gAmmoRemaining = alive ? ((unlimited ? -1 : (bulletRounds * bulletClips))) : 0;
        }

        /// <summary>
        /// Adds rounds to the reserve, or to the magazine when remaining is false, clamped to 0 and
        /// the capacity; a reserve of -1 plus a positive amount becomes a finite count.
        /// </summary>
        public void Resupply(int amount, bool remaining = true) {
            if(!remaining) {
                gAmmoCurrent = MathHelper.Clamp(gAmmoCurrent + amount, 0, bulletRounds);
            } else {
                gAmmoRemaining = MathHelper.Clamp(gAmmoRemaining + amount, 0, bulletRounds * bulletClips);
            }
        }

        /// <summary>
        /// Fires one trigger pull, returning the bullets created; an empty list means nothing fired
        /// because the weapon is out of ammo or a reload was started instead.
        /// </summary>
        public List<Bullet> Shoot(Random random, Vector2 position, float rotation, bool moving, float movingFactor = 1f, HashSet<Rectangle> walls = null) {
            // Capacity is set to bulletCount so the list holds all pellets without growing.
            List<Bullet> bullets = new List<Bullet>(bulletCount);

            #region No Gun
            // Out of everything: the weapon locks for WEAPON_EMPTY_TIME and any burst is dropped.
            if(gAmmoEmpty) {
                gTime = Consts.WEAPON_EMPTY_TIME;
                gLocked = true;
                gCanShoot = false;
                gFireBurst = false;

                return bullets;
            }
            #endregion 
            #region Reload
            // Magazine empty with reserve left: a reload is attempted instead of a shot, and
            // nothing is fired even if Reload refuses.
            if(gAmmoCurrentEmpty && !gAmmoRemainingEmpty) {
                Reload();

                return bullets;
            }
            #endregion

            #region Bullet iterator
            // Each bullet takes the next sweep position, so pellets of one shot fan out across the
            // sweep.
            for(int i = 0; i < bulletCount; i++) {
                // Every bullet starts with a -20 X offset; only multi-bullet shots get the extra
                // random push back, e.g. up to 25 more for the SAIGA, giving -20 to -45.
                Vector2 off = new Vector2(-20, 0);
                if(bulletCount > 1) {
                    off.X -= MathHelper.Lerp(0, bulletOffsetVertical, (float)random.NextDouble());
                }

                // The direction before this bullet is kept so the middle deviation is signed by
                // the sweep's direction on arrival.
                bool oldFw = gSpreadDirFw; float dir = 0;
                // The middle position falls to the default 0; reaching either end flips the sweep
                // direction.
                switch(gSpreadDir) {
                    case WeaponShootDir.LeftFull: dir = -1; gSpreadDirFw = true; break;
                    case WeaponShootDir.LeftMid: dir = -0.5f; break;
                    case WeaponShootDir.RightMid: dir = 0.5f; break;
                    case WeaponShootDir.RightFull: dir = 1; gSpreadDirFw = false; break;
                }
                // Moves the sweep one or two enum steps up or down from the current value.
                byte sDir = (byte)(halfOffset ? 1 : 2);
                gSpreadDir = (WeaponShootDir)(gSpreadDirFw ? (byte)(((byte)gSpreadDir) + sDir) : (byte)(((byte)gSpreadDir) - sDir));
                // Example: bulletOffsetMax 8, progress 0.5, dir -1 gives -4 degrees, which the
                // subtraction below turns into rotation plus 4 degrees.
                float angle = bulletOffsetMax * gSpreadProgress * dir;
                // Only centre bullets get this: bulletOffsetMiddle 4 at progress 0.5 with the
                // sweep moving up gives -2 degrees.
                float middle = ((dir == 0 ? bulletOffsetMiddle : 0) * (oldFw ? -1 : 1)) * gSpreadProgress;

                // Degrees are converted to radians and subtracted, so a positive deviation turns
                // the bullet toward a smaller rotation.
                float angleFinal = (rotation - MathHelper.ToRadians(angle + middle));

                Bullet bullet = new Bullet(position, angleFinal, off, bulletSpeed, bulletSize) { weapon = gID, color = lightColor };
                // With a wall set, the spawn position is passed by reference to Collision.Check,
                // which may move it before the bullet is stored.
                if(walls != null) {
                    Collision.Check(walls, ref bullet.position, bullet.radius, 0f);
                }
                bullets.Add(bullet);

                // Spread grows between pellets, so the next pellet of the same shot reads a higher
                // progress.
                if(bulletCount > 1) {
                    gSpread += bulletOffsetTimeEach;
                }
            }
            // After all pellets, spread rises once more by the standing or moving amount, clamped
            // by the gSpread setter.
            gSpread += moving ? bulletOffsetTimeMoving * movingFactor : bulletOffsetTime;
            #endregion 

            // One round per trigger pull, no matter how many pellets were made.
            gAmmoCurrent--;
            gTime = bulletInterval;
            gLocked = true;

            #region Burst firing
            if(burstFire) {
                // First shot of a burst: the setter loads bulletBurst into the remaining count and
                // callers lose gCanShoot until the burst ends.
                if(_gFireBurstRemaining == 0) {
                    gCanShoot = false;
                    gFireBurst = true;
                }
                _gFireBurstRemaining--;
                // Example with bulletBurst 3: the count goes 3 to 2 and 2 to 1 with burstInterval
                // locks, then 1 to 0 with the bulletInterval lock; Update re-raises the flag
                // between shots.
                if(_gFireBurstRemaining > 0) {
                    gTime = burstInterval;
                } else {
                    gFireBurst = false;
                    gTime = bulletInterval;
                }

            } else if(!autoFire) {
                // Semi-auto weapons need gCanShoot set again before the next shot.
                gCanShoot = false;
            }
            #endregion

            #region Current Ammo Empty
            // When this shot emptied the magazine, the interval lock becomes a reload lock that
            // Update completes, and any rest of a burst is abandoned.
            if(gAmmoCurrentEmpty) {
                if(!gAmmoRemainingEmpty) {
                    gTime = reloadTime;
                    gReloading = true;
                    gCanShoot = false;
                }
                gFireBurst = false;
            }
            #endregion

            // Bullets are returned to the caller; the weapon's own state is already updated for
            // the next Update and Shoot.
            return bullets;
        }
    }
}
