/*
 * Bridges the game host and server scripts. Scripts subscribe to the C# events, which are fired
 * through the matching On methods. Each On method returns at once when host.serverScripts is off
 * and hands any exception from a handler to host.HandleScriptException. Scripts act on the host
 * through properties for settings, maps and scores, entity stacks built around the world's lists,
 * chat sending, round restarts and timed events. Timed events are Poem objects placed on
 * host.poemStack and tracked by id, so Dispose can remove them all.
 */
using System;
using System.Collections.Generic;
using Telrerex.Engine.Components;
using Microsoft.Xna.Framework;

namespace Telrerex.Engine.Server.Api
{
    public class ApiMultiplayer : IDisposable
    {
        Host host;
        /// <summary>
        /// Maps a script-chosen id to its Poem so event_remove and Dispose can find it. An entry is
        /// dropped when its poem is removed.
        /// </summary>
        Dictionary<string, Poem> events;

        #region EVENTS
        /// <summary>
        /// Every event starts with an empty handler, so Invoke never meets a null delegate even
        /// with no subscribers.
        /// </summary>
        public event Action endround_triggered = () => { };
        public event Action endmatch_triggered = () => { };

        public event Action<ApiEntityPlayer> player_connect = c => { };
        public event Action<ApiEntityPlayer> player_ready = c => { };
        public event Action<ApiEntityPlayer, string> player_disconnect = (c, e) => { };
        public event Action<ApiEntityPlayer, ApiEntityPlayer, string> player_death = (c, e, p) => { };
        public event Action<ApiEntityPlayer, Vector2> player_spawn = (c, e) => { };
        public event Action<ApiEntityPlayer, Team> player_switch = (c, e) => { };
        public event Action<ApiEntityPlayer, string> player_chat = (c, e) => { };

        public event Action<ApiEntityReactor> reactor_armed = c => { };
        public event Action<ApiEntityReactor> reactor_defused = c => { };
        public event Action<ApiEntityReactor> reactor_exploded = c => { };

        public event Action<ApiEntitySection, ApiEntityPlayerStack> section_players_changed = (c, e) => { };
        #endregion

        public ApiMultiplayer(Host host)
        {
            this.host = host;
            this.events = new Dictionary<string, Poem>();

            // Built once; each stack keeps the list object it is given here. Player data is
            // instead rebuilt on every read of players.
            this.lights   = new ApiEntityLightStack(host.world.entityLights);
            this.spawns   = new ApiEntitySpawnStack(host.world.entitySpawns);
            this.sections = new ApiEntitySectionStack(host.world.entitySections);
            this.captures = new ApiEntityCaptureStack(host.world.entityCaptures);
            this.reactors = new ApiEntityReactorStack(host.world.entityReactors);
            this.flags    = new ApiEntityFlagStack(host.world.entityFlags);
        }

        /// <summary>
        /// Takes every tracked poem off host.poemStack and then empties the map, so no event_add
        /// callback stays scheduled.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<string, Poem> e in this.events)
                this.host.poemStack.Remove(e.Value);
            
            this.events.Clear();
        }

        /// <summary>
        /// Runs any script callback under the same gate and exception handling as the events;
        /// event_add completions pass through here.
        /// </summary>
        public void Invoke(Action function)
        {
            if (!this.host.serverScripts) return;
            try { function.Invoke(); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnEndRoundTriggered()
        {
            if (!this.host.serverScripts) return;
            try { this.endround_triggered.Invoke(); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnEndMatchTriggered()
        {
            if (!this.host.serverScripts) return;
            try { this.endmatch_triggered.Invoke(); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnPlayerConnect(Player player)
        {
            if (!this.host.serverScripts) return;
            // Each call creates a new ApiEntityPlayer, so scripts get a fresh wrapper per event.
            try { this.player_connect.Invoke(new ApiEntityPlayer(player)); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnPlayerReady(Player player)
        {
            if (!this.host.serverScripts) return;
            try { this.player_ready.Invoke(new ApiEntityPlayer(player)); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnPlayerDisconnect(Player player, string cause)
        {
            if (!this.host.serverScripts) return;
            try { this.player_disconnect.Invoke(new ApiEntityPlayer(player), cause); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnPlayerDeath(Player player, Player victim, string cause)
        {
            if (!this.host.serverScripts) return;
            // player goes first and victim second, in the order of player_death's two
            // ApiEntityPlayer arguments.
            try { this.player_death.Invoke(new ApiEntityPlayer(player), new ApiEntityPlayer(victim), cause); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnPlayerSpawn(Player player, Vector2 position)
        {
            if (!this.host.serverScripts) return;
            try { this.player_spawn.Invoke(new ApiEntityPlayer(player), position); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnPlayerSwitch(Player player, Team team)
        {
            if (!this.host.serverScripts) return;
            try { this.player_switch.Invoke(new ApiEntityPlayer(player), team); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnPlayerChat(Player player, string message)
        {
            if (!this.host.serverScripts) return;
            try { this.player_chat.Invoke(new ApiEntityPlayer(player), message); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnReactorArmed(EntityReactor reactor)
        {
            if (!this.host.serverScripts) return;
            try { this.reactor_armed.Invoke(new ApiEntityReactor(reactor)); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnReactorDefused(EntityReactor reactor)
        {
            if (!this.host.serverScripts) return;
            try { this.reactor_defused.Invoke(new ApiEntityReactor(reactor)); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnReactorExploded(EntityReactor reactor)
        {
            if (!this.host.serverScripts) return;
            try { this.reactor_exploded.Invoke(new ApiEntityReactor(reactor)); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        public void OnSectionPlayersChanged(EntitySection section, Dictionary<long, Player> players)
        {
            if (!this.host.serverScripts) return;
            // Turns the long-keyed dictionary into an index-keyed ApiEntityPlayerStack before
            // raising the event.
            try { this.section_players_changed.Invoke(new ApiEntitySection(section), new ApiEntityPlayerStack(players)); }
            catch (Exception e) { this.host.HandleScriptException(e); }
        }

        /// <summary>
        /// Schedules complete to run when the poem stops. Dictionary.Add throws on an id already in
        /// use before the poem reaches the stack, so a duplicate id leaves the existing event
        /// untouched.
        /// </summary>
        public void event_add(string id, int duration, Action complete)
        {
            Poem poem = new Poem(true, duration, false);
            // Goes through Invoke, so the callback is skipped while server scripts are off and its
            // exceptions go to the host.
            poem.OnStopped += c => { this.Invoke(complete); };
            // Drops the id once the host removes the poem, which keeps events in step with
            // poemStack.
            poem.OnRemoved += c => { if (this.events.ContainsKey(id)) this.events.Remove(id); };
            this.events.Add(id, poem);
            this.host.poemStack.Add(poem, true);
        }

        public void event_remove(string id)
        {
            // Unknown ids are ignored; for a known id the poem leaves the stack before its map
            // entry is removed.
            if (this.events.ContainsKey(id)) { this.host.poemStack.Remove(this.events[id]); this.events.Remove(id); }
        }

        public string name
        {
            get { return this.host.config.serverName; }
            set { this.host.config.serverName = value; }
        }
        public string map
        {
            get { return this.host.world.name; }
        }
        public GameMode mode
        {
            get { return this.host.world.mode; }
        }
        public int slots
        {
            get { return this.host.config.serverSlots; }
        }
        public bool endmatch
        {
            get { return this.host.endMatch; }
        }
        /// <summary>
        /// The setter installs the script's list object itself, so later edits to that list change
        /// the host's maps directly; the two score lists below work the same way.
        /// </summary>
        public List<string> maps
        {
            get { return this.host.maps; }
            set { this.host.maps = value; }
        }
        public List<short> scores_round
        {
            get { return this.host.scoresRound; }
            set { this.host.scoresRound = value; }
        }
        public List<short> scores_global
        {
            get { return this.host.scoresGlobal; }
            set { this.host.scoresGlobal = value; }
        }

        public ApiEntityLightStack      lights    { get; private set; }
        public ApiEntityReactorStack    reactors  { get; private set; }
        public ApiEntityFlagStack       flags     { get; private set; }
        public ApiEntityCaptureStack    captures  { get; private set; }
        public ApiEntitySectionStack    sections  { get; private set; }
        public ApiEntitySpawnStack      spawns    { get; private set; }

        /// <summary>
        /// Built fresh on every read, so it reflects host.players at that moment but not later
        /// changes.
        /// </summary>
        public ApiEntityPlayerStack players
        {
            get { return new ApiEntityPlayerStack(this.host.players); }
        }

        /// <summary>
        /// Targets one player by passing Team.Everyone together with that player's index. The team
        /// methods below pass index 0 and choose the audience by team.
        /// </summary>
        public void send_message(string message, ApiEntityPlayer player, bool system = false)
        {
            this.host.CreateStatsChat(0, "Server", message, "", Team.Everyone, player.index, system);
        }
        public void send_to_team_a(string message, bool system = false)
        {
            this.host.CreateStatsChat(0, "Server", message, "", Team.TeamA, 0, system);
        }
        public void send_to_team_b(string message, bool system = false)
        {
            this.host.CreateStatsChat(0, "Server", message, "", Team.TeamB, 0, system);
        }
        public void send_to_team_c(string message, bool system = false)
        {
            this.host.CreateStatsChat(0, "Server", message, "", Team.TeamC, 0, system);
        }
        public void send_to_team_d(string message, bool system = false)
        {
            this.host.CreateStatsChat(0, "Server", message, "", Team.TeamD, 0, system);
        }
        public void send_to_spectators(string message, bool system = false)
        {
            this.host.CreateStatsChat(0, "Server", message, "", Team.Spectator, 0, system);
        }
        public void send_to_everyone(string message, bool system = false)
        {
            this.host.CreateStatsChat(0, "Server", message, "", Team.Everyone, 0, system);
        }

        /// <summary>
        /// Acts only in BaseAttack mode. Example: batkTickets 100 and batkTicketRenewalFactor 0.5
        /// give 50. If scoresRound[0] is 30 it becomes 50; if it is 70 it stays, so tickets are
        /// never lowered.
        /// </summary>
        public void renew_tickets()
        {
            if (this.host.world.mode != GameMode.BaseAttack) return;
            // The cast truncates, so 33 × 0.75 = 24.75 becomes 24.
            short tickets = (short)(this.host.config.batkTickets * this.host.config.batkTicketRenewalFactor);
            if (tickets > this.host.scoresRound[0]) this.host.scoresRound[0] = tickets;
        }

        /// <summary>
        /// Delays host.RestartRound by a poem of the given duration. By default stats, spawn and
        /// teams are false and map is true.
        /// </summary>
        public void restart_round(int duration = 1, bool stats = false, bool spawn = false, bool teams = false, bool map = true)
        {
            Poem poem = new Poem(true, duration, false);
            // Assigns rather than adds the handler, so this poem runs only the restart.
            poem.OnStopped = c => { this.host.RestartRound(stats, spawn, teams, map); };
            this.host.poemStack.Add(poem, true);
        }

        /// <summary>
        /// Stores x and y as the world's starting camera position.
        /// </summary>
        public void camera_pos(float x, float y)
        {
            this.host.world.cameraStartPosition = new Vector2(x, y);
        }

        public void camera_zoom(float zoom)
        {
            this.host.world.cameraStartZoom = zoom;
        }
    }
}
