/*
 * Server-side state of one connected player on top of GamePlayer: connection, address, flashlight
 * timing, shot counts, voice buffer and damage records. ResetStats clears match statistics.
 * ResetState returns the player to an inactive state and renews the damage lists.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server
{
    public class Player : GamePlayer
    {
        public String machine;
        public String ip;
        public Int32 port;

        public Boolean ready;
        public Boolean flashlight;
        public Boolean capturing;

        public Byte weapon;

        public Single flashTime;
        public Single flashLimit;

        public Int32 shotsFired;
        public Int32 shotsHit;

        public Byte flashAmount
        {
            get
            {
                // flashTime as a percentage of flashLimit, truncated to a byte, or 0 when either
                // value is zero or less. Example: flashTime 2 and flashLimit 3 give 66.67, stored
                // as 66.
                return (Byte)(flashLimit > 0f ? flashTime > 0f ? flashTime / flashLimit * 100f : 0f : 0f);
            }
        }

        public NetConnection connection;
        public List<Byte[]> voipbuffer;

        /// <summary>
        /// Pairs of a long key and an int amount. These lists are null until ResetDamage runs,
        /// either directly or through ResetState.
        /// </summary>
        public List<KeyValuePair<Int64, Int32>> damageTaken;
        public List<KeyValuePair<Int64, Int32>> damageGiven;        

        /// <summary>
        /// Starts inactive; damageTaken and damageGiven are not created here.
        /// </summary>
        public Player(NetConnection connection)
        {
            this.connection = connection;
            voipbuffer = new List<Byte[]>();
            active = false;
        }

        public void ResetStats()
        {
            level = 0;
            levelSub = 0;
            levelLim = 0;
            score = 0;
            kills = 0;
            deaths = 0;
            streak = 0;
            spawns = 0;
        }

        /// <summary>
        /// waitSpawn and waitSwitch become the spawn and switch timers. Health drops to 0 with
        /// healthMax reset to 100, and active becomes false.
        /// </summary>
        public void ResetState(Single waitSpawn, Single waitSwitch)
        {
            active = false;
            render = true;
            health = 0f;
            healthMax = 100f;
            position = Vector2.Zero;
            rotation = 0f;
            usingSkill = false;
            flashlight = false;
            flashLimit = 0f;
            flashTime = 0f;
            spawnTime = waitSpawn;
            switchTime = waitSwitch;
            supplyingFactor = 0f;
            ResetDamage();
        }

        /// <summary>
        /// Replaces the lists with new ones instead of clearing them, so any holder of the old
        /// lists keeps the old entries.
        /// </summary>
        public void ResetDamage()
        {
            damageTaken = new List<KeyValuePair<Int64, Int32>>();
            damageGiven = new List<KeyValuePair<Int64, Int32>>();
        }
    }
}
