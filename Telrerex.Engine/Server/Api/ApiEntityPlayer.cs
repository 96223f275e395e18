/*
 * Presents connected players to server scripts. ApiEntityPlayer reads identity, network and match
 * statistics from a Player, and lets scripts set health, score, weapons and skill.
 * ApiEntityPlayerStack rekeys a long-keyed player dictionary by each player's byte index, so
 * scripts can look players up by that index.
 */
using System.Collections.Generic;
using Telrerex.Engine.Server;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server.Api
{
    public class ApiEntityPlayer
    {
        Player player;

        public ApiEntityPlayer(Player player)
        {
            this.player = player;
        }

        public long cid
        {
            // Read from the player's Lidgren connection on every access.
            get { return this.player.connection.RemoteUniqueIdentifier; }
        }
        public byte index
        {
            get { return this.player.index; }
        }
        public string name
        {
            get { return this.player.name; }
        }
        public string uid
        {
            // Exposed to scripts as uid but read from the machine field.
            get { return this.player.machine; }
        }
        public string ip
        {
            get { return this.player.ip; }
        }
        public int port
        {
            get { return this.player.port; }
        }
        public float health
        {
            get { return this.player.health; }
            // Writes the raw value; nothing here compares it with healthMax.
            set { this.player.health = value; }
        }
        public short kills
        {
            get { return this.player.kills; }
        }
        public short deaths
        {
            get { return this.player.deaths; }
        }
        public int streak
        {
            get { return this.player.streak; }
        }
        public int score
        {
            get { return this.player.score; }
            set { this.player.score = value; }
        }
        public byte weapon_primary
        {
            get { return this.player.weaponPrimary; }
            set { this.player.weaponPrimary = value; }
        }
        public byte weapon_secondary
        {
            get { return this.player.weaponSecondary; }
            set { this.player.weaponSecondary = value; }
        }
        public byte skill
        {
            get { return this.player.skill; }
            set { this.player.skill = value; }
        }
    }

    public class ApiEntityPlayerStack : System.Collections.IEnumerable
    {
        public Dictionary<byte, Player> stack;

        public ApiEntityPlayer this[byte key]
        {
            get
            {
                // The dictionary indexer throws KeyNotFoundException for an unknown index, and the
                // catch returns null instead.
                try { return new ApiEntityPlayer(this.stack[key]); }
                catch { return null; }
            }
        }

        public int count
        {
            get { return this.stack.Count; }
        }

        /// <summary>
        /// Yields KeyValuePair&lt;byte, Player&gt; entries, not ApiEntityPlayer wrappers.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.stack.GetEnumerator();
        }

        /// <summary>
        /// Copies into a new dictionary, so this stack does not see later changes to players. Add
        /// throws if two players share one index.
        /// </summary>
        public ApiEntityPlayerStack(Dictionary<long, Player> players)
        {
            Dictionary<byte, Player> stack = new Dictionary<byte, Player>();
            // Example: the entry {900 → player with index 3} becomes {3 → that player}.
            foreach (KeyValuePair<long, Player> pair in players) stack.Add(pair.Value.index, pair.Value);
            this.stack = stack;
        }
    }
}
