/*
 * Adds player state to GameObject: identifiers and name, score and match statistics, team, loadout
 * bytes, level values, health and movement flags.
 */
using Telrerex.Engine.Variables;
using Microsoft.Xna.Framework;


namespace Telrerex.Engine
{
    public class GamePlayer : GameObject
    {
        public long id, uid;
        public string name = "Unknown";
        public int score;
        public float speedFactor = 1f; //Modifiers
        /// <summary>
        /// healthMax starts at 100, but health has no initializer and stays 0 until it is assigned.
        /// </summary>
        public float healthMax = 100f;  //Modifiers

        #region Statistical values
        public float spawnTime;
        public float switchTime;

        public float healingFactor;
        public float supplyingFactor;
        
        public int streak;
        public short kills;
        public short deaths;
        public short spawns;
        #endregion

        #region Runtime values
        public byte index;
        public Team team;
        /// <summary>
        /// Each loadout slot (skill, grenade, primary, secondary) is paired with a second byte
        /// ending in O.
        /// </summary>
        public byte skill, skillO;
        public byte grenade, grenadeO;
        public byte weaponPrimary, weaponPrimaryO;
        public byte weaponSecondary, weaponSecondaryO;

        public byte level;
        public byte levelSub;
        public byte levelLim;

        public float health;

        public bool sprinting;
        public bool usingSkill;
        #endregion

        public GamePlayer() : base() { }
    }

}
