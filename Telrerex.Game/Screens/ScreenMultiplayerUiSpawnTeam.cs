/*
 * Builds the multiplayer team-selection menu and keeps it in sync with the players' teams.
 * LoadContent creates a dark full-height backdrop and the menu with its Back item, then calls
 * ReloadInterface. ReloadInterface rebuilds the team entries, and the game mode decides which
 * entries appear and what they are called. Choosing an entry only sends a switch request through
 * screenDefault.network; this screen never changes the team itself. Update counts players per team
 * from network.players plus the local player, and sets each entry's enabled state and info text
 * from those counts and the server's spectator setting.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Krypton;
using ProjectMercury;
using Telrerex.Engine;
using Telrerex.Engine.Interface;

namespace Telrerex.Game.Screens
{
    class ScreenMultiplayerUiSpawnTeam : ScreenMultiplayerUiBase
    {
        Box boxMain;
        Menu menuMain;
        /// <summary>
        /// Holds every entry this screen added to menuMain, including cancelItem, so
        /// ReloadInterface can remove exactly these before rebuilding.
        /// </summary>
        List<MenuItem> itemTeams;

        public ScreenMultiplayerUiSpawnTeam(ScreenMultiplayer screenDefault)
        {
            this.screenDefault = screenDefault;
        }

        public override void LoadContent()
        {
            CanFocus = true;

            // Height starts at 0 and is set to the screen height in ReloadInterface, so a
            // resolution change is picked up on reload.
            boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

            menuMain = new Menu(Manager, "Change Team", false);
            menuMain.cancelKey = Manager.Configuration.KEY_OPTION_CANCEL;
            menuMain.cancelItem = new MenuStandardItem("Back", () =>
            {
                Group.CloseLast(true);
            })
            {
                paddingVertical = 20,
                tip = "Goes back to the previous screen.",
            };

            // Must run after menuMain and cancelItem exist, because ReloadInterface refreshes the
            // menu and appends cancelItem.
            ReloadInterface();

            base.LoadContent();
        }

        public override void ReloadInterface()
        {
            boxMain.Height = Manager.Configuration.screenHeight;

            menuMain.Refresh();

            // Squad Deathmatch labels entries "Squad A" to "Squad D"; every other mode starts from
            // "Team A" and so on.
            String teamTerminology = screenDefault.world.mode == GameMode.SquadDeathmatch ? "Squad " : "Team ";

            // On the first call the menu is empty and itemTeams is still null, so removal is
            // skipped; on later calls the old entries, Back included, are removed and rebuilt.
            if (menuMain.items.Count > 0)
                menuMain.RemoveItems(itemTeams);

            itemTeams = new List<MenuItem>();

            String terminologyA = teamTerminology + "A";
            String terminologyB = teamTerminology + "B";
            String terminologyC = teamTerminology + "C";
            String terminologyD = teamTerminology + "D";

            // Renames only the entries that a mode shows. For example, Base Attack shows
            // "Attackers" and "Defenders", while Deathmatch and all-play Gun Race show a single
            // "Playing" entry.
            switch (screenDefault.world.mode)
            {
                case GameMode.GunRace:
                    if (screenDefault.network.gunRaceAll) terminologyA = "Playing";
                    break;
                case GameMode.Deathmatch:
                    terminologyA = "Playing";
                    break;
                case GameMode.BaseAttack:
                    terminologyA = "Attackers";
                    terminologyB = "Defenders";
                    break;
                case GameMode.Predator:
                    terminologyA = "Attackers";
                    terminologyB = "Predator";
                    break;
            }

            Vector2 teamIconSize = new Vector2(32);

            // Every handler disables its entry at once so a second press sends nothing. Update
            // recomputes enabled on its next run from player.team, so the entry stays greyed only
            // if the switch took effect.
            itemTeams.Add(new MenuInfoItem(terminologyA, " ", new Action<MenuItem>(obj =>
            {
                obj.enabled = false;
                screenDefault.network.SendSwitchRequest((byte)Team.TeamA);
            }))
            {
                tag = Team.TeamA,
                tip = "Choose this team to play with.",
                enabled = screenDefault.player.team != Team.TeamA,
                IconTexture = screenDefault.texturePlayer,
                IconSprite = Player.SwapPlayerSprite(screenDefault.world.mode, Team.TeamA, 32, screenDefault.network.gunRaceAll),
                IconSize = teamIconSize,
            });
            // Team B is offered in every mode except Deathmatch and Gun Race with gunRaceAll.
            // Teams C and D appear only in Squad Deathmatch. So Squad Deathmatch lists A–D plus
            // Spectators, and Predator lists Attackers, Predator and Spectators.
            if (screenDefault.world.mode != GameMode.Deathmatch && (screenDefault.world.mode != GameMode.GunRace || !screenDefault.network.gunRaceAll))
            {
                itemTeams.Add(new MenuInfoItem(terminologyB, " ", new Action<MenuItem>(obj =>
                {
                    obj.enabled = false;
                    screenDefault.network.SendSwitchRequest((byte)Team.TeamB);
                }))
                {
                    tag = Team.TeamB,
                    tip = "Choose this team to play with.",
                    enabled = screenDefault.player.team != Team.TeamB,
                    IconTexture = screenDefault.texturePlayer,
                    IconSprite = Player.SwapPlayerSprite(screenDefault.world.mode, Team.TeamB, 32, screenDefault.network.gunRaceAll),
                    IconSize = teamIconSize,
                });
                if (screenDefault.world.mode == GameMode.SquadDeathmatch)
                {
                    itemTeams.Add(new MenuInfoItem(terminologyC, " ", new Action<MenuItem>(obj =>
                    {
                        obj.enabled = false;
                        screenDefault.network.SendSwitchRequest((byte)Team.TeamC);
                    }))
                    {
                        tag = Team.TeamC,
                        tip = "Choose this team to play with.",
                        enabled = screenDefault.player.team != Team.TeamC,
                        IconTexture = screenDefault.texturePlayer,
                        IconSprite = Player.SwapPlayerSprite(screenDefault.world.mode, Team.TeamC, 32, screenDefault.network.gunRaceAll),
                        IconSize = teamIconSize,
                    });
                    itemTeams.Add(new MenuInfoItem(terminologyD, " ", new Action<MenuItem>(obj =>
                    {
                        obj.enabled = false;
                        screenDefault.network.SendSwitchRequest((byte)Team.TeamD);
                    }))
                    {
                        tag = Team.TeamD,
                        tip = "Choose this team to play with.",
                        enabled = screenDefault.player.team != Team.TeamD,
                        IconTexture = screenDefault.texturePlayer,
                        IconSprite = Player.SwapPlayerSprite(screenDefault.world.mode, Team.TeamD, 32, screenDefault.network.gunRaceAll),
                        IconSize = teamIconSize,
                    });
                }
            }
            // Spectators is always listed, but it is enabled only when the server's spectator
            // setting is Enabled and the player is not already spectating.
            itemTeams.Add(new MenuInfoItem("Spectators", " ", new Action<MenuItem>(obj =>
            {
                obj.enabled = false;
                screenDefault.network.SendSwitchRequest((byte)Team.Spectator);
            }))
            {
                tag = Team.Spectator,
                tip = "Switch to spectator, sit back, and watch the chaos.",
                enabled = screenDefault.player.team != Team.Spectator && CanActivateSpectatorMode,
                IconTexture = screenDefault.texturePlayer,
                IconSprite = Player.SwapPlayerSprite(screenDefault.world.mode, Team.Spectator, 32, screenDefault.network.gunRaceAll),
                IconSize = teamIconSize,
            });

            // Back goes into itemTeams as well, so the next reload removes it with the team
            // entries and adds it again at the bottom.
            itemTeams.Add(menuMain.cancelItem);
            menuMain.AddItems(itemTeams);

            // Fills in the counts and info texts before the first draw; Update does not read its
            // GameTime.
            Update(new GameTime());
        }

        public override void Update(GameTime gameTime)
        {
            menuMain.Update();

            // One counter per Team value, indexed by the enum's integer cast.
            Int32[] teamCount = new Int32[6];

            foreach (var kvp in screenDefault.network.players)
            {
                teamCount[(int)kvp.Value.team]++;
            }

            // The local player is counted separately from the entries in network.players.
            teamCount[(int)screenDefault.player.team]++;

            foreach (var item in itemTeams)
            {
                // Skips entries without a Team tag, such as Back.
                if (item is MenuInfoItem && item.tag != null && item.tag is Team)
                {
                    Team t = (Team)item.tag;
                    var iitem = (MenuInfoItem)item;

                    // The player's own team is always disabled, Spectators follows the server
                    // setting, and every other team is selectable.
                    if (t == screenDefault.player.team)
                    {
                        item.enabled = false;
                    }
                    else if (t == Team.Spectator)
                    {
                        item.enabled = CanActivateSpectatorMode;
                    }
                    else
                    {
                        item.enabled = true;
                    }

                    // When spectating is not fully enabled, the Spectators entry shows the reason
                    // instead of a count. Other entries show "1 player" or, for example, "3
                    // players".
                    if (t == Team.Spectator && (screenDefault.network.spectator != SpectatorMode.Enabled))
                    {
                        if (screenDefault.network.spectator == SpectatorMode.Disabled)
                        {
                            iitem.Info = "Spectator mode is disabled on this server.";
                        }
                        else if (screenDefault.network.spectator == SpectatorMode.Team)
                        {
                            iitem.Info = "You can only spectate members of your team.";
                        }
                    }
                    else
                        iitem.Info = String.Format("{0} player{1}", teamCount[(int)t], (teamCount[(int)t] == 1 ? "" : "s"));
                }
            }
        }

        public override void UpdateInput(GameTime gameTime)
        {
            menuMain.UpdateInput();
        }

        public override void DrawScreen(GameTime gameTime)
        {
            Manager.Batch.Begin();
            boxMain.Draw(Manager.Batch);
            menuMain.Draw(Manager.Batch);

            // Only MenuInfoItem entries get the player's overlay sprite. It is drawn at the
            // entry's position in its colour at 40% strength, using the player's depth.
            foreach (MenuItem item in itemTeams)
            {
                if (item is MenuInfoItem)
                {
                    Manager.Batch.Draw(screenDefault.texturePlayer,
                        item.Position,
                        screenDefault.player.spriteOverlay,
                        item.Color * 0.4f,
                        0f,
                        Vector2.Zero,
                        1f,
                        SpriteEffects.None,
                        screenDefault.player.depth);
                }
            }

            Manager.Batch.End();
        }

        /// <summary>
        /// Team-only spectating counts as not allowed here, so the Spectators entry is disabled in
        /// that mode too.
        /// </summary>
        public bool CanActivateSpectatorMode { get { return screenDefault.network.spectator == SpectatorMode.Enabled; } }
    }
}
