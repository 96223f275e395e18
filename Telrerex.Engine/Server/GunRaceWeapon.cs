/*
 * One gun race list entry: weapon id, kill count and melee flag.
 */
namespace Telrerex.Engine.Server {

	public class GunRaceWeapon {

		public byte id;
		public byte kills;
		public bool melee;

	}

}
