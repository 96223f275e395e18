/*
 * Plays each game mode's scoring rule through a Match with shortened timers, then checks the score
 * events and server state it leaves. Spawned joins a client, asks to spawn, and pumps until that
 * client's own spawn event arrives. Scored looks for a score event of one type credited to that
 * client. Each test resends MoveTo or Shoot on every pump round until the expected events show up,
 * then reads host-side entities directly for its final checks.
 */
using System;
using System.Globalization;
using System.Linq;

using Microsoft.Xna.Framework;

using Telrerex.Engine;
using Telrerex.Engine.Server;
using Xunit;

using Client = Telrerex.Tests.GameTests.Client;
using Match = Telrerex.Tests.GameTests.Match;

namespace Telrerex.Tests
{
    /// <summary>
    /// The rule that scores each game mode, on its shipped map, through a real Host and clients made of the game's own Network
    /// reporting their positions and shots as the game's world update does (timings shortened in the copy's server.cfg).
    /// </summary>
    public class ModeTests
    {
        static Client Spawned(Match match, string name)
        {
            Client client = match.Join(name);
            client.network.SendSpawnRequest();
            match.Pump(() => client.spawns.Any(s => s.index == client.network.playerIndex));
            return client;
        }

        static bool Scored(Client client, ScoreType type)
        {
            return client.scored.Any(s => s.player == client.network.playerIndex && s.type == (byte)type);
        }

        [Fact]
        public void DominationCountsACaptureOfAPointStoodOnAndItsTeamScoresOverTime()
        {
            using (Match match = new Match("dom_tiny", "wait_spawn = 0", "dom_time_capture = 1", "dom_score_speed = 0.1"))
            {
                Client alice = Spawned(match, "Alice");
                // scoresRound is indexed by team value minus one. For a team value of 1 the own
                // score is at 0 and the other team's at 1 - 0 = 1.
                int team = (int)alice.Team - 1;
                EntityCapture point = match.host.world.entityCaptures.Single();

                // The position is resent every round, so Alice keeps standing on the point until
                // both the capture event and a positive team score have arrived.
                match.Pump(() => { alice.MoveTo(point.position); return Scored(alice, ScoreType.PointCaptured) && alice.scoresRound[team] > 0; });

                Assert.Equal(alice.Team, point.currentTeam);
                Assert.Equal(0, alice.scoresRound[1 - team]);
            }
        }

        [Fact]
        public void BaseAttackReactorIsArmedByAnAttackerAndBlowsWhichEndsTheMatch()
        {
            using (Match match = new Match("ba_tiny", "wait_spawn = 0", "batk_time_arm = 1", "batk_time_explode = 1"))
            {
                Client alice = Spawned(match, "Alice");
                // The single joined player must be on TeamA, whose round score index is 0.
                Assert.Equal(Team.TeamA, alice.Team);
                EntityReactor reactor = match.host.world.entityReactors.Single();

                // Arming is awaited first, then the blast together with the end-of-match flag; the
                // position is resent each round in both waits.
                match.Pump(() => { alice.MoveTo(reactor.position); return Scored(alice, ScoreType.BaseArmed); });
                match.Pump(() => { alice.MoveTo(reactor.position); return Scored(alice, ScoreType.BaseBlown) && alice.endmatch; });

                Assert.Equal(EntityReactorState.Blown, reactor.state);
                Assert.Equal(0, alice.scoresRound[1]);
            }
        }

        [Fact]
        public void CaptureTheFlagCountsTheEnemyFlagCarriedToTheOwnBase()
        {
            using (Match match = new Match("ctf_tiny", "wait_spawn = 0"))
            {
                Client alice = Spawned(match, "Alice");
                int team = (int)alice.Team - 1;
                EntityFlag own = match.host.world.entityFlags.Single(f => f.Team == alice.Team);
                EntityFlag enemy = match.host.world.entityFlags.Single(f => f.Team != alice.Team);

                // Standing at the enemy flag's base takes the flag; standing at the own base then
                // captures it, which must make the round score exactly 1.
                match.Pump(() => { alice.MoveTo(enemy.positionBase); return Scored(alice, ScoreType.FlagTaken); });
                match.Pump(() => { alice.MoveTo(own.positionBase); return Scored(alice, ScoreType.FlagCaptured) && alice.scoresRound[team] == 1; });

                Assert.Equal(EntityFlagState.Base, enemy.state);
            }
        }

        [Fact]
        public void GunRaceKillWithTheLevelsWeaponGainsALevelAndItsWeapon()
        {
            // The gr_weapons setting replaces the weapon list for this match.
            using (Match match = new Match("gr_tiny", "wait_spawn = 0", "gr_weapons = ump90|1, pp300|1, magnum|1"))
            {
                Client alice = Spawned(match, "Alice");
                Client bob = Spawned(match, "Bob");
                // ReadStats stores each newly read entry in place of the old one, so before keeps
                // the values from this moment.
                EventStatsPlayer before = alice.stats[alice.network.playerIndex];
                Vector2 victim = match.host.players.Values.Single(p => p.name == "Bob").position;

                // Each round fires the weapon that the latest stats give Alice. It waits until her
                // level has risen and Bob's first round score exceeds the old level.
                match.Pump(() => { alice.Shoot(victim, alice.stats[alice.network.playerIndex].wPrimaryO); return alice.stats[alice.network.playerIndex].level > before.level && bob.scoresRound.Count > 0 && bob.scoresRound[0] > before.level; });

                EventStatsPlayer after = alice.stats[alice.network.playerIndex];
                Assert.Equal(before.level + 1, after.level);
                Assert.NotEqual(before.wPrimaryO, after.wPrimaryO);
                Assert.Equal(after.level, bob.scoresRound[0]);
            }
        }

        [Fact]
        public void PredatorRoundIsAnnouncedAndWonByTheAttackersWhenThePredatorDies()
        {
            // German culture writes decimals with a comma, so expecting aux to read "0.5" checks
            // that the mode message formats numbers regardless of the current culture. The
            // original culture is restored in finally.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (Match match = new Match("pred_tiny", "pr_match_time_start = 0.5", "pr_round_time_end = 0.5"))
                {
                    Client alice = match.Join("Alice");
                    Client bob = match.Join("Bob");
                    // Waits for the match-start announcement, whose aux must carry the
                    // pr_match_time_start value.
                    match.Pump(() => alice.modes.Any(m => m.message == (byte)GameModeMessage.PredatorMatchStart));
                    Assert.Equal("0.5", alice.modes.First().aux);
                    match.Pump(() => alice.spawns.Count >= 2 && bob.spawns.Count >= 2);

                    // The TeamA client shoots; the single TeamB player on the host is the
                    // predator.
                    Client attacker = alice.Team == Team.TeamA ? alice : bob;
                    Telrerex.Engine.Server.Player predator = match.host.players.Values.Single(p => p.team == Team.TeamB);
                    // Shots are repeated until Bob sees the round won by TeamA.
                    match.Pump(() => { attacker.Shoot(predator.position, attacker.player.weaponPrimary); return bob.modes.Any(m => m.message == (byte)GameModeMessage.PredatorRoundWinA); });

                    Assert.False(predator.active);
                    Assert.Equal("0.5", bob.modes.Last().aux);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
