/*
 * Builds and draws the in-match scoreboard overlay. It shows a dark panel with the mode title,
 * server name, map and limit line, columns of player rows, optional team header bars, a spectator
 * line and an end-of-match countdown. ReloadInterface lays out a list of boxes whose count and
 * order depend on the world's game mode. Each frame, Update rebuilds the rows from the network
 * player table plus the local player, sorts them, slots each into a box by team and recolors the
 * header bars. DrawScreen paints everything in one batch, and TriggerEndmatch starts the countdown
 * that Update runs down. ReloadInterface must run before the other three, since they all use the
 * boxes and labels it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Telrerex.Engine;
using Telrerex.Engine.Interface;

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerUiInfo : ScreenMultiplayerUiBase
	{
		#region Designer Fields

			/// <summary>
			/// Height in pixels of one player row. Update stacks rows by multiplying it with the
			/// number already placed in a box, so eight rows fill a 240-pixel column.
			/// </summary>
			public const int PLAYER_SIZE = 30;

			/// <summary>
			/// Seconds left on the end-of-match countdown. Update subtracts Globals.Delta each
			/// frame and lets it run down to -1 before stopping.
			/// </summary>
			private float	endMatchTimeRemaining;
			/// <summary>
			/// Top of the strip under the player columns; the spectator line is centred vertically
			/// inside it. Set per mode by ReloadInterface.
			/// </summary>
			private float	spectatorsLabelPosition;
			/// <summary>
			/// Bottom of that same strip; the end-match label is placed 10 pixels below it.
			/// </summary>
			private float	endMatchLabelPosition;
			/// <summary>
			/// True while the countdown runs. ReloadInterface also reads it, so a reload during the
			/// countdown keeps the label on screen.
			/// </summary>
			private bool	endMatchTimer;

			private Label			gameMode;
			private Label			gameSpectators;
			private Label			serverName;
			private Label			serverMap;
			private Label			serverInfo;
			private Label			endMatch;
			private Box				boxOverlay;
			private Box				boxCurrent;
			private List<LabelPlayer>	players;
			/// <summary>
			/// Layout boxes whose indexes carry meaning that Update and DrawScreen rely on. In most
			/// modes 0 and 1 are player columns, 2 is the spectator strip, and 3 and 4 are header
			/// bars. In Squad Deathmatch 0 to 3 are columns, 4 is the strip, and 5 to 8 are header
			/// bars.
			/// </summary>
			private List<Box>			boxes;
			private List<Label>			teamHeaders;
			/// <summary>
			/// One score label per team, in the same order as screenDefault.scoresRound, which
			/// Update copies into them.
			/// </summary>
			private List<Label>			teamScores;

			private string	endMatchLine	= "Match finished! Next map in {0}...";
			/// <summary>
			/// Default limit text. ReloadInterface swaps it per mode, and in Predator it shows the
			/// time remaining instead.
			/// </summary>
			private string	roundLimitLine	= "Team score limit: {0}";

			/// <summary>
			/// Multiplying a Color by .9f scales all four channels, alpha included, so these tints
			/// are slightly see-through. A to D are used while the local player spectates; Same and
			/// Enemy are used otherwise.
			/// </summary>
			private Color	colorTeamA		= Consts.COLOR_INFO_A * .9f;
			private Color	colorTeamB		= Consts.COLOR_INFO_B * .9f;
			private Color	colorTeamC		= Consts.COLOR_INFO_C * .9f;
			private Color	colorTeamD		= Consts.COLOR_INFO_D * .9f;
			private Color	colorTeamSame	= Consts.COLOR_INFO_SAME * .9f;
			private Color	colorTeamEnemy	= Consts.COLOR_INFO_ENEMY * .9f;
			private Color	colorTeamNone	= Consts.COLOR_INFO_DEFAULT * .9f;

			/// <summary>
			/// Source rectangle of the voice icon inside the menu icon texture.
			/// </summary>
			private Rectangle	voipSprite	= new Rectangle(64, 16, 16, 16);

		#endregion Designer Fields

		#region Constructors

			public ScreenMultiplayerUiInfo(ScreenMultiplayer screenDefault)
				: base()
			{
				// Only the owning screen is kept here; the layout is built later, in LoadContent.
				this.screenDefault		= screenDefault;
			}

		#endregion Constructors

		#region Methods

			public override void LoadContent()
			{
				// Registers the visibility command and builds the layout before the base class
				// loads.
				AddVisibilityCommand("draw.screen.info");
				ReloadInterface();
				base.LoadContent();
			}

			/// <summary>
			/// Rebuilds the whole layout from the current screen size and world mode. The panel is
			/// 781 wide and centred; on a 1280-wide screen its Left is (1280 - 780) / 2 = 250. The
			/// highlight box starts at the bottom-right screen corner, off view, until Update moves
			/// it onto the local player's row.
			/// </summary>
			public override void ReloadInterface()
			{
				players				= new List<LabelPlayer>();
				boxes				= new List<Box>();
				teamHeaders			= new List<Label>();
				teamScores			= new List<Label>();
				boxOverlay			= new Box(Globals.TextureBlank, (Manager.Configuration.screenWidth - 780) / 2, (Manager.Configuration.screenHeight - 423) / 2, 781, 100, Color.Black * .9f);
				boxCurrent			= new Box(Globals.TextureBlank, Manager.Configuration.screenWidth, Manager.Configuration.screenHeight, 390, 30, Color.White * .1f);
				gameMode			= new Label(Program.fontTitle, "GameMode");
				Color boxColor		= Color.Black * .9f;
				// Default top of the columns for the two-team modes. It sits 47 pixels under the
				// panel, leaving room for the 45-pixel header bars placed 46 pixels above each
				// column.
				float	boxDivision	= boxOverlay.Bottom + 47;

				switch (screenDefault.world.mode)
				{
					case GameMode.Deathmatch:
					{
						gameMode.Text	= "Deathmatch";
						// Deathmatch has no header bars, so the panel is centred on a smaller
						// total height (377 instead of 423), and the columns start 1 pixel below
						// it.
						boxOverlay.Top	= (Manager.Configuration.screenHeight - 377) / 2;
						roundLimitLine	= "Kill limit: {0}";

						boxDivision		= boxOverlay.Bottom + 1;
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxDivision, boxCurrent.Width, 240, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right + 1, boxDivision, boxCurrent.Width, 240, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxes[0].Bottom + 1, boxOverlay.Width, 35, boxColor));

						spectatorsLabelPosition	= boxes[2].Top;
						endMatchLabelPosition	= boxes[2].Bottom;
						break;
					}

					// Gun Race uses the same two-column, no-header layout as Deathmatch.
					case GameMode.GunRace:
					{
						gameMode.Text	= "Gun Race";
						boxOverlay.Top	= (Manager.Configuration.screenHeight - 377) / 2;
						roundLimitLine	= "Level limit: {0}";

						boxDivision		= boxOverlay.Bottom + 1;
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxDivision, boxCurrent.Width, 240, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right + 1, boxDivision, boxCurrent.Width, 240, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxes[0].Bottom + 1, boxOverlay.Width, 35, boxColor));

						spectatorsLabelPosition	= boxes[2].Top;
						endMatchLabelPosition	= boxes[2].Bottom;
						break;
					}

					// Four squads in a 2x2 grid of 120-pixel columns, each with a header bar 46
					// pixels above it. The second row of columns sits 47 pixels below the first so
					// its headers fit between them, and the panel is centred on a total height of
					// 424.
					case GameMode.SquadDeathmatch:
					{
						gameMode.Text	= "Squad Deathmatch";
						boxOverlay.Top	= (Manager.Configuration.screenHeight - 424) / 2;

						boxDivision		= boxOverlay.Bottom + 1 + 46;
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxDivision, boxCurrent.Width, 120, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right + 1, boxDivision, boxCurrent.Width, 120, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxes[0].Bottom + 47, boxCurrent.Width, 120, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxes[2].Right + 1, boxes[1].Bottom + 47, boxCurrent.Width, 120, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxes[2].Bottom + 1, boxOverlay.Width, 35, boxColor));
						// Header bars 5 to 8 are added in the same order as columns 0 to 3, so
						// header i + 5 always sits over column i.
						boxes.Add(new Box(Globals.TextureBlank, boxes[0].Left, boxes[0].Top - 46, boxCurrent.Width, 45, colorTeamNone));
						boxes.Add(new Box(Globals.TextureBlank, boxes[1].Left, boxes[1].Top - 46, boxCurrent.Width, 45, colorTeamNone));
						boxes.Add(new Box(Globals.TextureBlank, boxes[2].Left, boxes[2].Top - 46, boxCurrent.Width, 45, colorTeamNone));
						boxes.Add(new Box(Globals.TextureBlank, boxes[3].Left, boxes[3].Top - 46, boxCurrent.Width, 45, colorTeamNone));		

						teamHeaders.Add(new Label(Program.fontSubtitle, "Squad A") { Position = new Vector2(boxes[5].Left + 15, boxes[5].Top + 10), Color = Color.White });
						teamHeaders.Add(new Label(Program.fontSubtitle, "Squad B") { Position = new Vector2(boxes[6].Left + 15, boxes[6].Top + 10), Color = Color.White });
						teamHeaders.Add(new Label(Program.fontSubtitle, "Squad C") { Position = new Vector2(boxes[7].Left + 15, boxes[7].Top + 10), Color = Color.White });
						teamHeaders.Add(new Label(Program.fontSubtitle, "Squad D") { Position = new Vector2(boxes[8].Left + 15, boxes[8].Top + 10), Color = Color.White });
						// Score labels are seeded with "0" near each header's right edge; Update
						// right-aligns them again whenever their text changes.
						teamScores.Add(new Label(Program.fontTitle, "0") { Position = new Vector2(boxes[5].Right - 42, boxes[5].Top + 2), Color = Color.White });
						teamScores.Add(new Label(Program.fontTitle, "0") { Position = new Vector2(boxes[6].Right - 42, boxes[6].Top + 2), Color = Color.White });
						teamScores.Add(new Label(Program.fontTitle, "0") { Position = new Vector2(boxes[7].Right - 42, boxes[7].Top + 2), Color = Color.White });
						teamScores.Add(new Label(Program.fontTitle, "0") { Position = new Vector2(boxes[8].Right - 42, boxes[8].Top + 2), Color = Color.White });

						spectatorsLabelPosition	= boxes[4].Top;
						endMatchLabelPosition	= boxes[4].Bottom;
						break;
					}

					// Predator keeps the default panel top and has header bars but no score
					// labels, so the score loop in Update is skipped for it.
					case GameMode.Predator:
					{
						gameMode.Text	= "Predator";
						roundLimitLine	= "Match ends in: {0}";

						boxDivision		= boxOverlay.Bottom + 1 + 46;
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxDivision, boxCurrent.Width, 240, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right + 1, boxDivision, boxCurrent.Width, 240, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxes[0].Bottom + 1, boxOverlay.Width, 35, boxColor));
						boxes.Add(new Box(Globals.TextureBlank, boxes[0].Left, boxes[0].Top - 46, boxCurrent.Width, 45, colorTeamNone));
						boxes.Add(new Box(Globals.TextureBlank, boxes[1].Left, boxes[1].Top - 46, boxCurrent.Width, 45, colorTeamNone));

						teamHeaders.Add(new Label(Program.fontSubtitle, "Attackers")	{ Position = new Vector2(boxes[3].Left + 15, boxes[3].Top + 10), Color = Color.White });
						teamHeaders.Add(new Label(Program.fontSubtitle, "Predator")		{ Position = new Vector2(boxes[4].Left + 15, boxes[4].Top + 10), Color = Color.White });

						spectatorsLabelPosition	= boxes[2].Top;
						endMatchLabelPosition	= boxes[2].Bottom;
						break;
					}
					
					// The remaining modes share the two-team layout. The inner switch only sets
					// the title and limit text, except Base Attack, which builds its own boxes so
					// it can add two captions.
					default:
					{
						// A mode not listed here keeps the "GameMode" title and the default limit
						// text but still gets the two-team layout below.
						switch (screenDefault.world.mode)
						{
							case GameMode.TeamDeathmatch:
							{
								gameMode.Text	= "Team Deathmatch";
								break;
							}
							case GameMode.Domination:
							{
								gameMode.Text	= "Domination";
								break;
							}
							case GameMode.CaptureTheFlag:
							{
								gameMode.Text	= "Capture The Flag";
								roundLimitLine	= "Flag capture limit: {0}";
								break;
							}
							case GameMode.BaseAttack:
							{
								gameMode.Text	= "Base Attack";
								roundLimitLine	= "Ticket limit: {0}";

								boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxDivision, boxCurrent.Width, 240, boxColor));
								boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right + 1, boxDivision, boxCurrent.Width, 240, boxColor));
								boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxes[0].Bottom + 1, boxOverlay.Width, 35, boxColor));
								boxes.Add(new Box(Globals.TextureBlank, boxes[0].Left, boxes[0].Top - 46, boxCurrent.Width, 45, colorTeamNone));
								boxes.Add(new Box(Globals.TextureBlank, boxes[1].Left, boxes[1].Top - 46, boxCurrent.Width, 45, colorTeamNone));

								teamHeaders.Add(new Label(Program.fontSubtitle, "Attackers")	{ Position = new Vector2(boxes[3].Left + 15, boxes[3].Top + 10), Color = Color.White });
								teamHeaders.Add(new Label(Program.fontSubtitle, "Defenders")	{ Position = new Vector2(boxes[4].Left + 15, boxes[4].Top + 10), Color = Color.White });
								teamScores.Add(new Label(Program.fontTitle, "0")				{ Position = new Vector2(boxes[3].Right - 42, boxes[3].Top + 2), Color = Color.White });
								teamScores.Add(new Label(Program.fontTitle, "0")				{ Position = new Vector2(boxes[4].Right - 42, boxes[4].Top + 2), Color = Color.White });
								// The "Tickets " and "Bases " captions become teamHeaders[2] and
								// [3]. Each is right-aligned against its score label, and Update
								// re-aligns them as score widths change.
								teamHeaders.Add(new Label(Program.fontChat, "Tickets ")			{ Color = Color.White * .4f });
								teamHeaders.Add(new Label(Program.fontChat, "Bases ")			{ Color = Color.White * .4f });
								teamHeaders[2].Position	= new Vector2(teamScores[0].Left - teamHeaders[2].Width, teamHeaders[0].Top + 4);
								teamHeaders[3].Position	= new Vector2(teamScores[1].Left - teamHeaders[3].Width, teamHeaders[1].Top + 4);
								break;
							}
						}

						// Every default-branch mode except Base Attack gets the two columns, the
						// strip and the two header bars here.
						if (screenDefault.world.mode != GameMode.BaseAttack)
						{
							boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxDivision, boxCurrent.Width, 240, boxColor));
							boxes.Add(new Box(Globals.TextureBlank, boxes[0].Right + 1, boxDivision, boxCurrent.Width, 240, boxColor));
							boxes.Add(new Box(Globals.TextureBlank, boxOverlay.Left, boxes[0].Bottom + 1, boxOverlay.Width, 35, boxColor));
							boxes.Add(new Box(Globals.TextureBlank, boxes[0].Left, boxes[0].Top - 46, boxCurrent.Width, 45, colorTeamNone));
							boxes.Add(new Box(Globals.TextureBlank, boxes[1].Left, boxes[1].Top - 46, boxCurrent.Width, 45, colorTeamNone));

							teamHeaders.Add(new Label(Program.fontSubtitle, "Team A") { Position = new Vector2(boxes[3].Left + 15, boxes[3].Top + 10), Color = Color.White });
							teamHeaders.Add(new Label(Program.fontSubtitle, "Team B") { Position = new Vector2(boxes[4].Left + 15, boxes[4].Top + 10), Color = Color.White });
							teamScores.Add(new Label(Program.fontTitle, "0") { Position = new Vector2(boxes[3].Right - 42, boxes[3].Top + 2), Color = Color.White });
							teamScores.Add(new Label(Program.fontTitle, "0") { Position = new Vector2(boxes[4].Right - 42, boxes[4].Top + 2), Color = Color.White });
						}

						// In every default-branch mode, boxes[2] is the spectator strip.
						spectatorsLabelPosition	= boxes[2].Top;
						endMatchLabelPosition	= boxes[2].Bottom;
						break;
					}
				}

				gameMode.Position			= new Vector2(boxOverlay.Left + 15, boxOverlay.Top + 20);
				gameSpectators				= new Label(Program.fontChat, "Spectators: none")	{ Color = Color.White * .5f, Position = new Vector2(boxOverlay.Left + 15, spectatorsLabelPosition), MaximumWidth = boxOverlay.Width - 30 };
				// Centres the text in a 36-pixel strip; for example, a 16-pixel-high label moves
				// down (36 - 16) / 2 = 10.
				gameSpectators.Top			+= (36 - gameSpectators.Height) / 2;
				// The server name is clipped to half the panel width with an ellipsis, and the map
				// label starts 8 pixels after the name's right edge.
				serverName					= new Label(Program.fontChat, " ")					{ Position = new Vector2(gameMode.Left, gameMode.Bottom), Color = Color.White * .8f, MaximumWidth = boxOverlay.Width / 2, WrapOptions = Label.WrapType.EllipsisCharacterWord };
				serverName.Text				= screenDefault.network.serverName;
				serverMap					= new Label(Program.fontChat, "- " + screenDefault.network.serverMap)	{ Position = new Vector2(serverName.Right + 8, gameMode.Bottom), Color = Color.White * .5f };
				serverInfo					= new Label(Program.fontChat, string.Format(roundLimitLine, screenDefault.network.scoreLimit))	{ Position = new Vector2(boxOverlay.Right - 15, serverName.Top), Color = Color.White * .5f };
				// Right-aligns the limit line: it is placed at the panel's right inset, then
				// shifted left by its own width.
				serverInfo.Left				-= serverInfo.Width;
				// Parked above the screen at y -30, so it stays out of view until a countdown
				// places it.
				endMatch					= new Label(Program.fontSubtitle, endMatchLine) { Position = new Vector2(0, -30) };

				// Restores the countdown label's position if the interface is rebuilt
				// mid-countdown.
				if (endMatchTimer)
					endMatch.Position = new Vector2((Manager.Configuration.screenWidth - endMatch.Width) / 2, endMatchLabelPosition + 10);
			}

			public override void Update(GameTime gameTime)
			{
				// Rows are recreated every frame, so kills, pings and teams always reflect the
				// latest network state.
				players.Clear();
				string spectatorNames = "";
				foreach (KeyValuePair<byte, Player> item in screenDefault.network.players)
				{
					// Spectators are collected into a comma list. Everyone else becomes a row
					// whose team value is shifted down by one to index the boxes, and inactive
					// players are dimmed to 40 percent.
					if (item.Value.team == Telrerex.Engine.Team.Spectator)
						spectatorNames += item.Value.name + ", ";
					else
						players.Add(new LabelPlayer(item.Value.name, item.Value.kills, item.Value.deaths, item.Value.score, item.Value.ping, item.Value.voip, item.Value.level) { id = item.Value.id, team = (byte)(item.Value.team - 1), color = Color.White * (item.Value.active ? 1f : .4f) });
				}

				// The local player is handled apart from the network table. When spectating, the
				// highlight is parked above the screen at y -30.
				if (screenDefault.player.team == Telrerex.Engine.Team.Spectator)
				{
					boxCurrent.Rectangle.Y = -30;
					spectatorNames += screenDefault.player.name + ", ";
				}
				else
					players.Add(new LabelPlayer(screenDefault.player.name, screenDefault.player.kills, screenDefault.player.deaths, screenDefault.player.score, screenDefault.player.ping, screenDefault.player.voip, screenDefault.player.level) { id = screenDefault.network.playerID, team = (byte)(screenDefault.player.team - 1), color = Color.White * (screenDefault.player.active ? 1f : .4f)});

				// Removes the trailing separator, so "A, B, " becomes "A, B"; an empty list reads
				// "none".
				if (spectatorNames == "")
					spectatorNames = "none";
				else
					spectatorNames = spectatorNames.Substring(0, spectatorNames.Length - 2);
				gameSpectators.Text = string.Format("Spectators: {0}", spectatorNames);
				// Recentred every frame, because new text may wrap to a different height under
				// MaximumWidth.
				gameSpectators.Top = spectatorsLabelPosition + (36 - gameSpectators.Height) / 2;

				// LINQ ordering is stable, so each later sort keeps the earlier order among ties.
				// The result is kills descending, then name; in Gun Race it is level descending,
				// then kills, then name.
				players = players.OrderBy((LabelPlayer p) => p.labelName.Text).ToList();
				players = players.OrderByDescending((LabelPlayer p) => p.kills).ToList();
				if (screenDefault.world.mode == GameMode.GunRace)
					players = players.OrderByDescending((LabelPlayer p) => p.level).ToList();

				// Counts rows already placed in each box index. Gun Race puts every row in box 0
				// regardless of team.
				int[] teamPlayerCount		= new int[4];
				foreach (LabelPlayer player in players)
				{
					short boxIndex	= screenDefault.world.mode == GameMode.GunRace ? (short)0 : player.team;
					if (boxIndex == -1)
						continue;

					// Once a box holds eight rows, the row moves to the next box index, stacked
					// after any rows already counted there.
					if (teamPlayerCount[boxIndex] > 7)
						boxIndex++;
					player.position	= new Vector2(boxes[boxIndex].Left, boxes[boxIndex].Top + PLAYER_SIZE * teamPlayerCount[boxIndex]);
					// Moves the highlight onto the local player's row.
					if (player.id == screenDefault.network.playerID)
					{
						boxCurrent.Rectangle.X	= (int)player.position.X;
						boxCurrent.Rectangle.Y	= (int)player.position.Y;
					}
					teamPlayerCount[boxIndex]++;
				}

				// Team headers, scores and colors apply only outside Deathmatch and Gun Race.
				if (screenDefault.world.mode != GameMode.Deathmatch && screenDefault.world.mode != GameMode.GunRace)
				{
					if (screenDefault.world.mode == GameMode.Predator)
					{
						if (screenDefault.Endmatch)
							serverInfo.Text		= string.Format(roundLimitLine, "00:00");
						else
						{
							// One second is added so the display rounds up; a 600-second limit
							// with 599.4 elapsed gives 1.6 and shows "00:01". The custom mm:ss
							// format drops the sign of a negative TimeSpan, so the minus is
							// prefixed by hand.
							TimeSpan time		= TimeSpan.FromSeconds(screenDefault.network.matchTimeLimit - screenDefault.network.matchTimeElapsed + 1);
							serverInfo.Text		= string.Format(roundLimitLine, (time.TotalSeconds < 0 ? "-" : "") + time.ToString(@"mm\:ss"));
						}
						serverInfo.Left			= boxOverlay.Right - 15 - serverInfo.Width;
					}

					// scoresRound[i] goes to teamScores[i] and is right-aligned 15 pixels inside
					// boxes[i]. That column shares its left edge and width with the header bar
					// above it.
					if (screenDefault.scoresRound != null && screenDefault.world.mode != GameMode.Predator)
					{
						for (int i = 0; i < screenDefault.scoresRound.Count; i++)
						{
							Label label	= teamScores[i];
							label.Text	= screenDefault.scoresRound[i].ToString();
							label.Left	= boxes[i].Right - label.Width - 15;
						}
					}

					// Header bars run from boxIDSecond up to boxIDCount. Subtracting boxIDFirst
					// gives a team value one above the column index, undoing the shift made when
					// rows were built: header box 3 gives value 1, the team whose rows went into
					// column 0.
					int boxIDFirst	= 2;
					int boxIDSecond	= 3;
					int boxIDCount	= 5;
					if (screenDefault.world.mode == GameMode.SquadDeathmatch)
					{
						boxIDFirst	= 4;
						boxIDSecond	= 5;
						boxIDCount	= 9;
					}
					else if (screenDefault.world.mode == GameMode.BaseAttack)
					{
						teamHeaders[2].Left	= teamScores[0].Left - teamHeaders[2].Width;
						teamHeaders[3].Left	= teamScores[1].Left - teamHeaders[3].Width;
					}

					for (int boxID = boxIDSecond; boxID < boxIDCount; boxID++)
					{
						Team team	= (Team)(boxID - boxIDFirst);
						// A spectator sees each team's own color. A playing client sees its own
						// team in the Same tint and every other team in the Enemy tint.
						if (screenDefault.player.team == Telrerex.Engine.Team.Spectator)
						{
							switch (team)
							{
								case Telrerex.Engine.Team.TeamA:	boxes[boxID].Color = colorTeamA; break;
								case Telrerex.Engine.Team.TeamB:	boxes[boxID].Color = colorTeamB; break;
								case Telrerex.Engine.Team.TeamC:	boxes[boxID].Color = colorTeamC; break;
								case Telrerex.Engine.Team.TeamD:	boxes[boxID].Color = colorTeamD; break;
								default:						boxes[boxID].Color = colorTeamNone; break;
							}
						}
						else
							boxes[boxID].Color	= team == screenDefault.player.team ? colorTeamSame : colorTeamEnemy;
					}
				}

				// The label shows the truncated remaining time plus one, so 2.3 seconds reads 3
				// and 0.5 reads 1. Counting stops once the time reaches -1, and the label keeps
				// its last text.
				if (endMatchTimer)
				{
					endMatchTimeRemaining -= Globals.Delta;
					if (endMatchTimeRemaining <= -1)
						endMatchTimer	= false;
					endMatch.Text		= string.Format(endMatchLine, Math.Truncate(endMatchTimeRemaining) + 1);
					endMatch.Left		= (Manager.Configuration.screenWidth - endMatch.Width) / 2;
				}
			}

			/// <summary>
			/// Drawing order: panel, boxes, highlight, header texts, then player rows, so text lies
			/// over the tinted boxes.
			/// </summary>
			public override void DrawScreen(GameTime gameTime)
			{
				Manager.Batch.Begin();
				boxOverlay.Draw(Manager.Batch);
				foreach (Box box in boxes)
					box.Draw(Manager.Batch);
				boxCurrent.Draw(Manager.Batch);
				gameMode.Draw(Manager.Batch);
				gameSpectators.Draw(Manager.Batch);
				serverName.Draw(Manager.Batch);
				serverMap.Draw(Manager.Batch);
				serverInfo.Draw(Manager.Batch);

				endMatch.Draw(Manager.Batch);

				foreach (LabelPlayer player in players)
					player.Draw(Manager.Batch, Manager.textureIconsMenu, voipSprite);

				// In Deathmatch and Gun Race both label lists stay empty, so the check only skips
				// empty loops.
				if (screenDefault.world.mode != GameMode.Deathmatch)
				{
					foreach (Label label in teamHeaders)
						label.Draw(Manager.Batch);
					foreach (Label label in teamScores)
						label.Draw(Manager.Batch);
				}

				Manager.Batch.End(); 
			}

		#endregion Methods

		#region Triggers
		
			/// <summary>
			/// Starts the countdown from the server's wait time and centres the label under the
			/// spectator strip. It needs the labels built by ReloadInterface.
			/// </summary>
			public void TriggerEndmatch()
			{
				endMatchTimer			= true;
				endMatchTimeRemaining	= screenDefault.network.endmatchWait;
				endMatch.Text			= string.Format(endMatchLine, endMatchTimeRemaining);
				endMatch.Position		= new Vector2((Manager.Configuration.screenWidth - endMatch.Width) / 2, endMatchLabelPosition + 10);
			}

		#endregion Triggers

		#region Nested Classes

			/// <summary>
			/// One scoreboard row. Its labels sit at fixed offsets from the row origin, and the
			/// voice icon follows the name.
			/// </summary>
			private class LabelPlayer
			{
				#region Designer Fields

					public long	id;
					public short	team		= -1;
					public short	kills;
					public short	level		= -1;
					public bool		voip;

					public Label	labelName;
					public Label	labelLevel;
					public Label	labelKDRatio;
					public Label	labelScore;
					public Label	labelPing;

					private Vector2 _position		= Vector2.Zero;
					private Vector2 _positionVoip	= Vector2.Zero;

				#endregion Designer Fields

				#region Constructors

					public LabelPlayer(string name, short kills, short deaths, int score, short ping, bool voip, short level = -1)
					{
						labelName		= new Label(Program.fontChat, name);
						labelKDRatio	= new Label(Program.fontChat, kills.ToString() + "/" + deaths.ToString());
						// The level label shows unless the level is 0, and the score shows only
						// when it is 0. Both share the right-aligned slot at x + 330, so exactly
						// one of them appears.
						labelLevel		= new Label(Program.fontChat, "Lv " + level.ToString()) { Visible = level != 0 };
						labelScore		= new Label(Program.fontChat, score.ToString()) { Visible = level == 0 };
						// Ping is clamped to 0 to 999 before being turned into text.
						labelPing		= new Label(Program.fontConsolas, MathHelper.Clamp((float)ping, 0, 999).ToString() + "ms");
						this.kills		= kills;
						this.level		= level;
						this.voip		= voip;
					}

				#endregion Constructors

				#region Properties

					/// <summary>
					/// Setting the origin lays out every label in the row. K/D, level or score, and
					/// ping are right-aligned at 280, 330 and 375 within the 390-pixel row, and the
					/// voice icon goes 10 pixels past the name.
					/// </summary>
					public Vector2 position
					{
						get { return _position; }
						set
						{
							_position				= value;
							labelName.Position		= new Vector2(value.X + 15, value.Y + 6);
							labelKDRatio.Position	= new Vector2(value.X + 280 - labelKDRatio.Width, labelName.Top);
							labelLevel.Position		= new Vector2(value.X + 330 - labelLevel.Width, labelName.Top);
							labelScore.Position		= new Vector2(value.X + 330 - labelScore.Width, labelName.Top);
							labelPing.Position		= new Vector2(value.X + 375 - labelPing.Width, labelName.Top + 5);
							_positionVoip			= new Vector2(labelName.Right + 10, labelName.Top + 1);
						}
					}

					/// <summary>
					/// Write-only. Name and score use the full color, level and K/D use 70 percent,
					/// and ping uses 50 percent.
					/// </summary>
					public Color color
					{
						set
						{
							labelName.Color		= value;
							labelLevel.Color	= value * .7f;
							labelKDRatio.Color	= value * .7f;
							labelScore.Color	= value;
							labelPing.Color		= value * .5f;
						}
					}

				#endregion Properties

				#region Methods

					public void Draw(SpriteBatch batch, Texture2D textureIconsMenu, Rectangle voipSprite)
					{
						labelName.Draw(batch);
						labelLevel.Draw(batch);
						labelKDRatio.Draw(batch);
						labelScore.Draw(batch);
						labelPing.Draw(batch);
						// The voice icon uses the K/D tint, so it dims along with an inactive
						// player's row.
						if (voip)
							batch.Draw(textureIconsMenu, _positionVoip, voipSprite, labelKDRatio.Color);
					}

				#endregion Methods
			}

		#endregion Nested Classes
	}
}
