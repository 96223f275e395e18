/*
 * Runs the spawn menu shown while the local player is not in play. LoadContent builds a menu whose
 * items depend on the game mode; most items open a sub-screen in Group for team, skill, weapon,
 * grenade or gun-race progress, and Spawn sends the spawn request. Each Update copies the team,
 * loadout and level of screenDefault.player into item texts and icons. Update also runs a
 * countdown that keeps Spawn disabled until the respawn delay has passed. Reactivate restarts that
 * countdown and re-enables the choice items, while Deactivate disables them and closes an open
 * sub-screen. DrawScreen renders the dark panel, the menu and the weapon previews beside it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Telrerex.Engine;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Server;
using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
	class ScreenMultiplayerUiSpawn : ScreenMultiplayerUiBase
	{
		Box boxMain;
		Menu menuMain;
		public MenuStandardItem itemSpawn, itemSpectate;
		public MenuInfoItem itemTeam, itemWeaponPrimary, itemWeaponSecondary, itemGrenade, itemSkill, itemGunRace;
		
		Label labelWeaponPrimary, labelWeaponSecondary;
		
		UiWeaponIndicator indicatorPrimary, indicatorSecondary;
		
		/// <summary>
		/// The menu items call these through wrapping delegates that read the field on each call,
		/// so the later assignments in LoadContent decide what Spawn and Spectate do.
		/// </summary>
		public Action actionSpawn = delegate {}, actionSpectate = delegate {};
		
		/// <summary>
		/// True while the respawn countdown in Update is running; it is cleared when the countdown
		/// ends or by Deactivate.
		/// </summary>
		public bool spawnWaiting = true;

		/// <summary>
		/// spawnTimeElapsed grows by Globals.Delta each Update until it passes spawnTimeLimit,
		/// which Reactivate sets. spawnTimeWait is the delay after a spawn request before Spawn
		/// becomes usable again.
		/// </summary>
		float spawnTimeElapsed = 0f, spawnTimeLimit = 0f, spawnTimeWait = 0f;

		Vector2 defaultIconSize;

		public ScreenMultiplayerUiSpawn(ScreenMultiplayer screenDefault)
		{
			this.screenDefault = screenDefault;
		}

		public override void LoadContent()
		{
			CanFocus = true;

			// Group owns the sub-screens opened from this menu; UnloadContent closes the whole
			// group.
			Group = new ScreenGroup(Manager, this, false);

			// interface
			boxMain = new Box(Globals.TextureBlank, 0, 0, 800, 0, Color.Black * 0.8f);

			menuMain = new Menu(Manager, "Spawn Menu", false);
			menuMain.styleWidth = 300;

			defaultIconSize = new Vector2(32, 32);

			// Spawn starts disabled; the countdown branch of Update enables it once the delay has
			// passed.
			menuMain.AddItems(
				itemSpawn = new MenuStandardItem("Spawn!", delegate { actionSpawn(); }) { tip = "Spawn on the map.", enabled = false },
				itemSpectate = new MenuStandardItem("Spectate", delegate { actionSpectate(); }) { tip = "Enter Spectator mode.", enabled = CanActivateSpectatorMode }
			);

			// Gun Race shows only the progression and team items. The other modes add skill,
			// weapon and grenade items and create the two weapon indicators. A non-null indicator
			// is what later switches on the labels and previews in ReloadInterface and DrawScreen.
			if (screenDefault.world.mode == GameMode.GunRace)
				menuMain.AddItems(
					itemGunRace = FactoryItemGunRace,
					itemTeam = FactoryItemTeam
				);
			else
			{
				menuMain.AddItems(
					itemTeam = FactoryItemTeam,
					itemSkill = FactoryItemSkill,
					itemWeaponPrimary = FactoryItemPrimaryWeapon,
					itemWeaponSecondary = FactoryItemSecondaryWeapon,
					itemGrenade = FactoryItemGrenade
				);
				
				// Placeholders only; Update replaces an indicator whenever the equipped weapon
				// differs from that indicator's current value.
				indicatorPrimary = new UiWeaponIndicator();
				indicatorSecondary = new UiWeaponIndicator();
			}

			actionSpectate = delegate
			{
				Group.Open(new ScreenMultiplayerUiSpectator(screenDefault));
			};

			actionSpawn = delegate
			{
				// The spawn key in UpdateInput also calls this action, so these guards apply there
				// too. The action does nothing while the player is alive, on the Spectator team,
				// or while Spawn is disabled by the countdown or a pending request.
				if (screenDefault.player.active || screenDefault.player.team == Team.Spectator || !itemSpawn.enabled)
					return;

				screenDefault.network.SendSpawnRequest();
				itemSpawn.enabled = false;
				// One second of wait. If Update still sees spawnRequestSent set when this runs
				// out, it clears the flag and enables Spawn again.
				spawnTimeWait = 1;
			};

			// Runs after boxMain and menuMain exist, because ReloadInterface writes to both.
			ReloadInterface();

			base.LoadContent();
		}

		public override void ReloadInterface()
		{
			// The panel is 800 wide from construction and always as tall as the configured screen.
			boxMain.Height = Manager.Configuration.screenHeight;

			// Labels are built only in modes that created indicators. The fresh indicators are
			// placed by Update once it finds the equipped weapon differing from their current
			// value.
			if (indicatorPrimary != null)
			{
				labelWeaponPrimary = new Label(Program.fontSubtitle, "Primary Weapon") { Color = Color.White * 0.3f };
				indicatorPrimary = new UiWeaponIndicator();
			}

			if (indicatorSecondary != null)
			{
				labelWeaponSecondary = new Label(Program.fontSubtitle, "Secondary Weapon") { Color = Color.White * 0.3f };
				indicatorSecondary = new UiWeaponIndicator();
			}

			menuMain.Refresh();
		}

		public override void UnloadContent()
		{
			Group.CloseGroup(false);
			base.UnloadContent();
		}

		public override void Update(GameTime gameTime)
		{
			menuMain.Update();

			// Spectating stays blocked while a spawn request is outstanding.
			itemSpectate.enabled = CanActivateSpectatorMode && !screenDefault.network.spawnRequestSent;

			if (itemTeam != null)
			{
				// The shown team text is the team enum name with the substring find replaced by
				// rename. With the defaults, TeamB gives "Team B". Deathmatch, and Gun Race with
				// gunRaceAll, turn TeamA into "Playing". In Predator, TeamA becomes "Attacker" and
				// the other team becomes "Predator".
				string find = "Team", rename = "Team ";

				if (screenDefault.world.mode == GameMode.SquadDeathmatch)
					rename = "Squad ";
				else if (screenDefault.world.mode == GameMode.Deathmatch || (screenDefault.world.mode == GameMode.GunRace && screenDefault.network.gunRaceAll))
				{
					find = "TeamA";
					rename = "Playing";
				}
				else if (screenDefault.world.mode == GameMode.Predator && screenDefault.player.team != Team.Spectator)
				{
					find = screenDefault.player.team.ToString();
					rename = screenDefault.player.team == Team.TeamA ? "Attacker" : "Predator";
				}
				else if (screenDefault.world.mode == GameMode.BaseAttack && screenDefault.player.team != Team.Spectator)
				{
					find = screenDefault.player.team.ToString();
					rename = screenDefault.player.team == Team.TeamA ? "Attacker" : "Defender";
				}

				itemTeam.Info = screenDefault.player.team.ToString().Replace(find, rename);
				itemTeam.IconSprite = screenDefault.player.sprite;
			}

			// Rebuilt only when the primary weapon changes. The label sits 30 px right of the menu
			// plus its scroll bar offset, and the indicator below it is 660 - menuMain.Right wide;
			// a menu ending at x 330 gives a width of 330.
			if (itemWeaponPrimary != null && screenDefault.player.weaponPrimary != indicatorPrimary.current)
			{
				Weapon weapon = screenDefault.weapons[screenDefault.player.weaponPrimary];
				itemWeaponPrimary.Info = weapon.name;
				itemWeaponPrimary.IconSpritePosition = weapon.iconSprite;
				labelWeaponPrimary.Left = menuMain.Right + menuMain.scrollBarOffset + 30;
				labelWeaponPrimary.Top = menuMain.TitleBottom + 5;
				indicatorPrimary = new UiWeaponIndicator(Globals.TextureBlank, weapon, weapon.gID, (int)labelWeaponPrimary.Left, (int)labelWeaponPrimary.Bottom + 11, 660 - menuMain.Right);
			}

			if (itemWeaponSecondary != null && screenDefault.player.weaponSecondary != indicatorSecondary.current)
			{
				Weapon weapon = screenDefault.weapons[screenDefault.player.weaponSecondary];
				itemWeaponSecondary.Info = weapon.name;
				itemWeaponSecondary.IconSpritePosition = weapon.iconSprite;
				labelWeaponSecondary.Left = menuMain.Right + menuMain.scrollBarOffset + 30;
				// The secondary label is placed 30 px below the primary indicator, so its position
				// follows whatever primary indicator is current at this point.
				labelWeaponSecondary.Top = indicatorPrimary.Bottom + 30;
				indicatorSecondary = new UiWeaponIndicator(Globals.TextureBlank, weapon, weapon.gID, (int)labelWeaponSecondary.Left, (int)labelWeaponSecondary.Bottom + 11, 660 - menuMain.Right);
			}

			if (itemGrenade != null)
			{
				Weapon weapon = screenDefault.weapons[screenDefault.player.grenade];
				itemGrenade.IconSpritePosition = weapon.iconSprite;
				itemGrenade.Info = weapon.name;
			}

			if (itemSkill != null)
			{
				Skill skill = screenDefault.skills[screenDefault.player.skill];
				itemSkill.IconSpritePosition = skill.iconSprite;
				itemSkill.Info = skill.name;
			}

			if (itemGunRace != null)
			{
				Weapon weapon;
				// Ids of 255 and above are not looked up in weapons; a placeholder Weapon with a
				// fixed icon position supplies the icon instead.
				if (screenDefault.player.weaponPrimaryO >= 255)
				{
					weapon = new Weapon();
					weapon.iconSprite = new Vector2(32, 224);
				}
				else
					weapon = screenDefault.weapons[screenDefault.player.weaponPrimaryO];
				itemGunRace.Info = "You're at level " + screenDefault.player.level;
				itemGunRace.IconSpritePosition = weapon.iconSprite;

			}

			// In Predator, Spawn is forced off on every frame, whatever the countdown state.
			if (screenDefault.world.mode == GameMode.Predator)
			{
				itemSpawn.Label = "Wait for round to start.";
				itemSpawn.enabled = false;
			}
			else if (spawnWaiting && !screenDefault.player.active)
			{
				// Countdown example: with spawnTimeLimit 5 and 0.2 elapsed, Truncate(4.8) + 1
				// shows 5; at 4.9 elapsed it shows 1. Once elapsed exceeds 5, the label becomes
				// "Spawn!" and Spawn is enabled unless the player is a spectator.
				if (spawnTimeElapsed > spawnTimeLimit)
				{
					itemSpawn.Label = "Spawn!";
					if (screenDefault.player.team != Team.Spectator && screenDefault.world.mode != GameMode.Predator)
						itemSpawn.enabled = true;
					spawnWaiting = false;
				}
				else
				{
					itemSpawn.enabled = false;
					itemSpawn.Label = string.Format("Wait {0} to spawn...", Math.Truncate(spawnTimeLimit - spawnTimeElapsed) + 1);
					spawnTimeElapsed += Globals.Delta;
				}
			}
			else if (spawnTimeWait > 0 && screenDefault.network.spawnRequestSent)
			{
				// Counts down the wait set by actionSpawn. At zero, the pending flag is cleared
				// and Spawn can be pressed again.
				spawnTimeWait -= Globals.Delta;
				if (spawnTimeWait <= 0)
				{
					screenDefault.network.spawnRequestSent = false;
					itemSpawn.enabled = true;
				}
			}
		}

		public override void UpdateInput(GameTime gameTime)
		{
			menuMain.UpdateInput();

			// Only one action per frame: cancel opens the main menu, otherwise the spawn key runs
			// actionSpawn with its guards, otherwise chat keys are checked.
			if (Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_CANCEL))
				screenDefault.screenMenu.Show();
			else if (Manager.Input.KeyPressed(Manager.Configuration.KEY_SPAWN))
				actionSpawn();
			else
				screenDefault.CheckCommonKeyChat();
			
		}

		public override void DrawScreen(GameTime gameTime)
		{
			// Nothing is drawn while screenDefault.screenMenu reports Updating.
			if (screenDefault.screenMenu.Updating)
				return;

			Manager.Batch.Begin();

			boxMain.Draw(Manager.Batch);

			menuMain.Draw(Manager.Batch);

			// The player's overlay sprite is drawn over the team item at 40 % of the item colour
			// and at the player's depth.
			if (itemTeam != null)
				Manager.Batch.Draw(screenDefault.texturePlayer, itemTeam.Position, screenDefault.player.spriteOverlay, itemTeam.Color * 0.4f, 0, Vector2.Zero, 1, SpriteEffects.None, screenDefault.player.depth);

			if (indicatorPrimary != null)
			{
				labelWeaponPrimary.Draw(Manager.Batch);
				indicatorPrimary.Draw(Manager.Batch, Globals.TextureBlank);
			}

			if (indicatorSecondary != null)
			{
				labelWeaponSecondary.Draw(Manager.Batch);
				indicatorSecondary.Draw(Manager.Batch, Globals.TextureBlank);
			}

			Manager.Batch.End();
		}

		/// <summary>
		/// Each factory property builds a new item every time it is read. LoadContent reads each
		/// one once and keeps the result in an item field. The item's action opens the matching
		/// sub-screen in Group.
		/// </summary>
		public MenuInfoItem FactoryItemTeam
		{
			get
			{
				return new MenuInfoItem(
					"Change Team", "Team name",
					delegate(MenuItem e)
					{
						Group.Open(new ScreenMultiplayerUiSpawnTeam(screenDefault));
					}
				) { tip = "Change your current team.", IconTexture = screenDefault.texturePlayer, IconSpriteSize = defaultIconSize, IconSize = defaultIconSize };
			}
		}

		public MenuInfoItem FactoryItemSkill
		{
			get
			{
				return new MenuInfoItem(
					"Change Skill", "Skill name",
					delegate(MenuItem e)
					{
						Group.Open(new ScreenMultiplayerUiSpawnSkill(screenDefault));
					}
				) { tip = "Change your current active skill.", IconTexture = screenDefault.textureIcons, IconSpriteSize = defaultIconSize, IconSize = defaultIconSize };
			}
		}

		public MenuInfoItem FactoryItemPrimaryWeapon
		{
			get
			{
				return new MenuInfoItem(
					"Change Primary Weapon", "Weapon name",
					delegate(MenuItem e)
					{
						Group.Open(new ScreenMultiplayerUiSpawnWeapon(screenDefault, WeaponSlot.Primary));
					}
				) { tip = "Change your primary weapon.", IconTexture = screenDefault.textureIcons, IconSpriteSize = defaultIconSize, IconSize = defaultIconSize };
			}
		}

		public MenuInfoItem FactoryItemSecondaryWeapon
		{
			get
			{
				return new MenuInfoItem(
					"Change Secondary Weapon", "Weapon name",
					delegate(MenuItem e)
					{
						Group.Open(new ScreenMultiplayerUiSpawnWeapon(screenDefault, WeaponSlot.Secondary));
					}
				) { tip = "Change your secondary weapon.", IconTexture = screenDefault.textureIcons, IconSpriteSize = defaultIconSize, IconSize = defaultIconSize };
			}
		}

		public MenuInfoItem FactoryItemGrenade
		{
			get
			{
				return new MenuInfoItem(
					"Change Grenade", "Weapon name",
					delegate(MenuItem e)
					{
						Group.Open(new ScreenMultiplayerUiSpawnWeapon(screenDefault, WeaponSlot.Grenade));
					}
				) { tip = "Change your grenade.", IconTexture = screenDefault.textureIcons, IconSpriteSize = defaultIconSize, IconSize = defaultIconSize };
			}
		}

		public MenuInfoItem FactoryItemGunRace
		{
			get
			{
				return new MenuInfoItem(
					"Check Progression", "Current Level",
					delegate(MenuItem e)
					{
						Group.Open(new ScreenMultiplayerUiSpawnGunRace(screenDefault));
					}
				) { tip = "Check the game's current progression.", IconTexture = screenDefault.textureIcons, IconSpriteSize = defaultIconSize, IconSize = defaultIconSize };
			}
		}

		/// <summary>
		/// Spectating is never allowed while the player is active. Under SpectatorMode.Team,
		/// Deathmatch allows it only from the Spectator team, Gun Race when gunRaceAll is false or
		/// the player is already a spectator, and other modes always. Under SpectatorMode.Enabled,
		/// Deathmatch never allows it, Gun Race only when gunRaceAll is false, and other modes only
		/// for non-spectators. Any other setting returns false.
		/// </summary>
		public bool CanActivateSpectatorMode
		{
			get
			{
				if (screenDefault.player.active)
					return false;
				switch (screenDefault.network.spectator)
				{
					case SpectatorMode.Team:
						if (screenDefault.world.mode == GameMode.Deathmatch)
							return screenDefault.player.team == Team.Spectator;
						else if (screenDefault.world.mode == GameMode.GunRace)
							return !screenDefault.network.gunRaceAll || (screenDefault.network.gunRaceAll && screenDefault.player.team == Team.Spectator);
						return true;
					case SpectatorMode.Enabled:
						if (screenDefault.world.mode == GameMode.Deathmatch)
							return false;
						else if (screenDefault.world.mode == GameMode.GunRace)
							return !screenDefault.network.gunRaceAll;
						else
							return screenDefault.player.team != Team.Spectator;
				}
				return false;
			}
		}

		public bool IsSpectatorModeOpen
		{
			// True while the spectator screen is the last screen in Group.
			get { return Group.LastScreen is ScreenMultiplayerUiSpectator; }
		}

		/// <summary>
		/// Spawn is enabled only for a non-spectator team, after the countdown has finished, and
		/// when enable is true; the default call disables it.
		/// </summary>
		public void UpdateButtons(Team team, bool enable = false)
		{
			itemSpawn.enabled = team != Team.Spectator && !spawnWaiting && enable;
		}

		/// <summary>
		/// Ignored once the match has ended. Otherwise it restarts the countdown with spawnTime in
		/// the same units as Globals.Delta and re-enables the choice items. Spawn shows "Wait..."
		/// until the next Update replaces that label with the countdown. show chooses whether the
		/// screen becomes Active or Inactive.
		/// </summary>
		public void Reactivate(short spawnTime, bool show = true)
		{
			if (screenDefault.Endmatch)
				return;

			spawnTimeWait = 0;
			spawnTimeLimit = spawnTime;
			spawnTimeElapsed = 0;
			spawnWaiting = true;

			itemSpectate.enabled = CanActivateSpectatorMode;

			if (itemTeam != null)
				itemTeam.enabled = true;

			if (itemSkill != null)
				itemSkill.enabled = true;

			if (itemWeaponPrimary != null)
				itemWeaponPrimary.enabled = true;

			if (itemWeaponSecondary != null)
				itemWeaponSecondary.enabled = true;

			if (itemGrenade != null)
				itemGrenade.enabled = true;

			if (itemGunRace != null)
				itemGunRace.enabled = true;

			itemSpawn.enabled = false;
			itemSpawn.Label = "Wait...";

			State = show ? ScreenState.Active : ScreenState.Inactive;
		}

		public void Deactivate(bool hide = true)
		{
			// If a sub-screen is on top of Group, only that last screen is closed.
			if (Group.LastScreen != this)
				Group.CloseLast(false);

			itemSpawn.enabled = false;
			itemSpectate.enabled = false;

			if (itemTeam != null)
				itemTeam.enabled = false;

			if (itemSkill != null)
				itemSkill.enabled = false;

			if (itemWeaponPrimary != null)
				itemWeaponPrimary.enabled = false;

			if (itemWeaponSecondary != null)
				itemWeaponSecondary.enabled = false;

			if (itemGrenade != null)
				itemGrenade.enabled = false;

			if (itemGunRace != null)
				itemGunRace.enabled = false;

			// With spawnWaiting cleared, Update's countdown branch no longer enables Spawn until
			// Reactivate runs again.
			spawnWaiting = false;

			if (hide)
				State = ScreenState.Inactive;
		}
	}
}
