/*
 * Holds the engine's tuning values and shared color tables: text length limits, the fixed
 * simulation step, combat, station, floating-score, capture, base and heartbeat timings and
 * distances, collision inflate factors, spawn sizes and particle settings. The numeric entries are
 * const, so their values are compiled into every caller and a change needs the callers rebuilt.
 * The colors are public static fields rather than const, because Color is not a compile-time
 * constant. They are not readonly either, so assigning one changes it for every reader at run
 * time.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Lidgren.Network;
using Microsoft.Xna.Framework.Audio;

namespace Telrerex.Engine
{
    public class Consts
    {
        //Limits
        public const Int16 NAME_CHAR_LIMIT          = 30,
                           CHAT_CHAR_LIMIT          = 100,
                           SERVER_CHAR_LIMIT        = 100;

        public const Byte  ANIM_FRAMES              = 7;               //Frames in animation strip
        /// <summary>
        /// GAME_STEP is one sixtieth of a second (about 0.01667). GAME_STEP_BAD is one twentieth
        /// (0.05), three times as long.
        /// </summary>
        public const Single GAME_STEP               = (1.00f / 60.00f), //Game processing step
                           GAME_STEP_BAD           = (1.00f / 20.00f),
                           NETWORK_PACKET_TIMEOUT  = 1f;

        #region GameMechanics

        /// <summary>
        /// These Single constants mix fractional time-like values such as 0.05 and 0.3 with
        /// whole-number distances and offsets such as 60 and 2000. Both kinds are stored as Single.
        /// </summary>
        public const Single MELEE_DAMAGE            = 75f,
                            MELEE_WAIT_TIME         = 1f,
                            WEAPON_SWITCH_TIME      = 0.3f,
                            WEAPON_EMPTY_TIME       = 0.1f,
                            PLAYER_ANIM_INTERVAL	= 0.05f,
                            PLAYER_OVERLAY_DISTANCE = 60,
                            PLAYER_OVERLAY_TIME     = 1f,

                            PLAYER_POSITION_DISTANCE_LIMIT = 20,
                            PLAYER_LAST_MOVED_LIMIT = 0.09f,
                            PLAYER_DEAD_LIMIT       = 4f,

                            PLAYER_INTERP_FACTOR    = 30.0f,
                            PLAYER_INTERP_THRESHOLD = 2f,
                            PLAYER_KILLCAM_TIME     = 3.0f,

                            FSCORE_HORIZONTAL_OFFSET= 20,
                            FSCORE_VERTICAL_OFFSET  = 40,
                            FSCORE_SCREEN_OFFSET    = 20,
                            FSCORE_LIFESPAN_DAMAGE  = 0.7f,
                            FSCORE_LIFESPAN_OBJECTIVE=1.5f,
                            
                            STATION_ROTATE_SPEED    = 2,
                            STATION_FLOOD_TIME      = 1f,
                            STATION_SPAWN_TIME      = 35f;
		
        public const Single	SECTION_FLOOD_TIME      = 3f;

        public const Single CAPTURE_SHOW_DISTANCE   = 2000,
                            CAPTURE_FLASH_LIMIT     = 0.2f,
                            BASE_FLASH_LIMIT        = 0.15f;

        public const Single BASE_SOUND_INTERVAL_STANDARD = 1f,
                            BASE_SOUND_INTERVAL_ALTERNATE= 0.55f,
                            BASE_SOUND_START_ALTERNATE = 90;

        public const Single CROSSHAIR_THUMBSTICK_FACTOR = 200;

        public const Single SOUND_HEARTBEAT_INTERVAL_BETWEEN = 0.18f,
                            SOUND_HEARTBEAT_INTERVAL_MIN = 0.27f,
                            SOUND_HEARTBEAT_DISTANCE_TIME = 0.6f,
                            SOUND_HEARTBEAT_DISTANCE_LENGTH = 192;

        /// <summary>
        /// STATION_SIZE is derived from STATION_RADIUS: 16 * 2 = 32. The product must fit in a
        /// Byte, so a radius above 127 makes this declaration fail to compile.
        /// </summary>
        public const Byte   GAME_WORLD_PASSES		= 12,
                            STATION_RADIUS			= 16,
                            STATION_SIZE			= (STATION_RADIUS * 2);

        /// <summary>
        /// Repeat amounts and inflate factors are Byte constants, limited to 0–255.
        /// </summary>
        public const Byte   BULLET_PHYSICS_REPEAT_AMOUNT_MIN = 2,
                            BULLET_PHYSICS_REPEAT_AMOUNT = 4,
                            PLAYER_BULLET_INFLATE_FACTOR = 4,
                            PLAYER_MELEE_INFLATE_FACTOR = 4,
                            PLAYER_HITBOX_INFLATE_FACTOR = 20,
                            PLAYER_STATION_INFLATE_FACTOR= 12;

        /// <summary>
        /// SPAWN_SIZE is 256 * 2 = 512 and must fit in Int16, which caps SPAWN_RADIUS at 16383.
        /// EntitySpawn uses both values to build its square.
        /// </summary>
        public const Int16  SPAWN_RADIUS			= 256,
                            SPAWN_SIZE				= (SPAWN_RADIUS * 2);

        public const Int32  SKILL_PARTICLE_BUDGET = 500,
                            WEAPON_PARTICLE_BUDGET = 500;

        /// <summary>
        /// Each particle setting comes as a base value and a variation value, for scale and for
        /// speed.
        /// </summary>
        public const Single WEAPON_PARTICLE_TERM = 0.18f,
                            WEAPON_PARTICLE_SCALE_VALUE = 24.0f,
                            WEAPON_PARTICLE_SCALE_VARIATION = 32.0f,
                            WEAPON_PARTICLE_SPEED_VALUE = 100.0f,
                            WEAPON_PARTICLE_SPEED_VARIATION = 300.0f;

        /// <summary>
        /// Content path of the texture used for weapon particles.
        /// </summary>
        public const String WEAPON_PARTICLE_TEXTURE = "Particles/PixelBurst";
        
        #endregion

        #region Colors and definitions

        /// <summary>
        /// Three parallel tables follow, for name, overlay and info colors. Each has the same
        /// suffixes: A–D, SAME, ENEMY and DEFAULT. Adding a suffix to one table without the others
        /// breaks that symmetry.
        /// </summary>
        public static Color COLOR_NAME_A          = new Color(255, 102, 79),
                            COLOR_NAME_B          = new Color(159, 78, 255),
                            COLOR_NAME_C          = new Color(0, 210, 25),
                            COLOR_NAME_D          = new Color(255, 207, 35),
                            COLOR_NAME_SAME = new Color(50, 142, 255),
                            COLOR_NAME_ENEMY      = new Color(255, 50, 50),
                            COLOR_NAME_DEFAULT    = Color.White;

        public static Color COLOR_OVERLAY_A     = new Color(198, 79, 61),
                            COLOR_OVERLAY_B     = new Color(124, 66, 232),
                            COLOR_OVERLAY_C     = new Color(24, 213, 33),
                            COLOR_OVERLAY_D     = new Color(242, 199, 89),
                            COLOR_OVERLAY_SAME   = new Color(56, 89, 255),
                            COLOR_OVERLAY_ENEMY  = new Color(255, 62, 51),
                            COLOR_OVERLAY_DEFAULT= Color.White;

        /// <summary>
        /// The info colors are darker shades of the name and overlay colors. DEFAULT here is black,
        /// not white.
        /// </summary>
        public static Color COLOR_INFO_A        = new Color(135, 55, 41),
                            COLOR_INFO_B        = new Color(70, 46, 112),
                            COLOR_INFO_C        = new Color(29, 61, 26),
                            COLOR_INFO_D        = new Color(86, 59, 1),
                            COLOR_INFO_SAME      = new Color(18, 42, 90),
                            COLOR_INFO_ENEMY     = new Color(100, 0, 0),
                            COLOR_INFO_DEFAULT   = new Color(0, 0, 0);
        #endregion

    }
}
