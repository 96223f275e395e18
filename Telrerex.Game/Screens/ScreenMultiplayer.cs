/*
 * Runs one client-side multiplayer session, from connecting to the server through playing to
 * leaving. LoadContent subscribes handlers to the Network events and connects. The connect
 * handlers then load the map, entities, weapons, skills and players, and each one sets its loaded
 * flag and acknowledges to the server. GameLoadCheck waits in Update until every flag is set, then
 * builds the interface screens and switches to Playing. From then on Update, UpdateInput and
 * PostUpdate move the local player, step the local bullets and grenades, and send the player state
 * each frame. The world and stats packet handlers overwrite remote players, entities and scores
 * with the server's values. Draw renders the world into an offscreen target and draws it to the
 * screen through a desaturate effect, with overlays and the interface on top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using Krypton.Common;
using Krypton.Lights;

using ProjectMercury;
using ProjectMercury.Emitters;
using ProjectMercury.Modifiers;
using ProjectMercury.Renderers;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;
using Telrerex.Engine.Server;

using Telrerex.Game.Core;

namespace Telrerex.Game.Screens
{
	/// <summary>
	/// A Screen that owns the network client, the world, the local player and every sub-screen of
	/// one session. The Manager calls it through LoadContent, Update, UpdateInput, PostUpdate, Draw
	/// and the unload methods. Network events are subscribed in LoadContent and network.Update runs
	/// at the start of every Update. Frame logic and packet handlers share all the fields below.
	/// </summary>
	class ScreenMultiplayer : Screen
	{
		#region Internal

		/// <summary>
		/// Debug draw switches read only in Draw. Console commands flip drawPrerenderChunks and
		/// drawPrerenderLights; drawParticles stays true unless other code changes it.
		/// </summary>
		public bool drawParticles = true;
		public bool drawPrerenderLights = true;
		public bool drawPrerenderChunks = true;

		public Vector2 position = Vector2.Zero;
		/// <summary>
		/// Tint for the final copy of the offscreen render through desaturateEffect. Every running
		/// frame, Update rewrites only its alpha from the local player's health.
		/// </summary>
		public Color color = Color.White;

		/// <summary>
		/// The loadout for the current life, rebuilt by WeaponsReset with one or two entries
		/// depending on the mode. After a reset, currentWeapon is always the entry at
		/// currentWeaponSlot. The starting values here only last until GameLoadCheck calls
		/// WeaponsReset.
		/// </summary>
		private Weapon[] currentWeapons = new Weapon[2];
		private Weapon currentWeapon = new Weapon();
		/// <summary>
		/// MeleeShoot clears this, and a melee click or key press in UpdateInput sets it again.
		/// MeleeShoot needs it to be true, and WeaponsUpdate only counts the melee cooldown down
		/// while it is true. Holding the button down therefore gives one swing, and the cooldown
		/// starts on release.
		/// </summary>
		private bool meleeFreeShot = true;

		#endregion
		#region Vars
		#region Statuses

		/// <summary>
		/// The one session phase that the four bool properties below read. Their setters only ever
		/// move it to their own phase, so assigning false does nothing and cannot leave a phase.
		/// </summary>
		private MultiplayerStatus status;

		/// <summary>
		/// Handshake progress flags. GameLoadMap sets loadedMap after a successful load, GameLoadUI
		/// sets loadedUI, and each of the others is set by its NetworkConnect handler. None of them
		/// is ever cleared in this class.
		/// </summary>
		private bool loadedMap;
		private bool loadedEntities;
		private bool loadedPlayers;
		private bool loadedWeapons;
		private bool loadedSkills;
		private bool loadedReady;
		private bool loadedUI;

		/// <summary>
		/// True once every server-driven loading step is done; GameLoadCheck waits for this before
		/// it builds the interface.
		/// </summary>
		public bool Initialized { get { return loadedMap && loadedEntities && loadedPlayers && loadedWeapons && loadedSkills && loadedReady; } }
		/// <summary>
		/// The guard used by almost every frame method and packet handler. It needs the interface
		/// as well as an active game phase, so Disconnected stops all of them at once.
		/// </summary>
		public bool Running { get { return Initialized && loadedUI && (Playing || Endround || Endmatch); } }

		public bool Playing
		{
			get { return status == MultiplayerStatus.Playing; }
			set { if (value) status = MultiplayerStatus.Playing; }
		}
		public bool Endround
		{
			get { return status == MultiplayerStatus.Endround; }
			set { if (value) status = MultiplayerStatus.Endround; }
		}
		public bool Endmatch
		{
			get { return status == MultiplayerStatus.Endmatch; }
			set { if (value) status = MultiplayerStatus.Endmatch; }
		}
		public bool Disconnected
		{
			get { return status == MultiplayerStatus.Disconnected; }
			set { if (value) status = MultiplayerStatus.Disconnected; }
		}

		/// <summary>
		/// True once network.lastWorldPacket passes Consts.NETWORK_PACKET_TIMEOUT. The setter
		/// writes 2 for true and 0 for false, so setting it to true only reads back as delayed when
		/// that timeout is below 2.
		/// </summary>
		public bool NetworkDelayed
		{
			get { return network.lastWorldPacket > Consts.NETWORK_PACKET_TIMEOUT; }
			set { network.lastWorldPacket = value ? 2f : 0f; }
		}

		#endregion
		#region Managers

		/// <summary>
		/// Created in LoadContent. UnloadContent and ExitContent disconnect it and set it to null,
		/// and each checks for null first so the session is only disconnected once.
		/// </summary>
		public Network network;
		/// <summary>
		/// One shared generator for camera shake, weapon spread, floating score drift and reactor
		/// spark timing.
		/// </summary>
		public Random random;

		#endregion
		#region Components

		// World
		public Player player;
		/// <summary>
		/// The camera follows the local player in UpdateInput. Its OnZoom handler calls into world,
		/// so the world must already exist when a zoom change raises that event.
		/// </summary>
		public Camera camera;
		public World world;

		// --- Background stuffs ---
		public Renderer particleRenderer;

		// --- Other var stuffs ---
		public FloatingScores floatingScores;
		public DeadPlayers deadPlayers;
		/// <summary>
		/// Passed to world.GenerateWorld and used by GrenadesUpdate for timed flashbang lights; it
		/// is advanced once per running frame in Update.
		/// </summary>
		public PoemStack poemStack;
		public Crosshair crosshair;

		// Generics/Containers
		public Dictionary<string, ParticleEffect> particleEffects;

		/// <summary>
		/// Icon atlas. The base and station source rectangles below point into it, and stations,
		/// captures, reactors and flags draw from it.
		/// </summary>
		public Texture2D textureIcons;
		public Texture2D texturePlayer;
		public Texture2D textureDead;

		/// <summary>
		/// Rebuilt from every stats packet as one Int16 per entry, round scores first and then
		/// global scores.
		/// </summary>
		public List<short> scoresRound;
		public List<short> scoresGlobal;

		public List<Skill> skills;
		public List<Weapon> weapons;
		/// <summary>
		/// Every live bullet, local and remote. BulletsUpdate removes them only after it finishes
		/// iterating, through a separate removal set.
		/// </summary>
		public HashSet<Bullet> bullets;
		/// <summary>
		/// Filled by hit events for remote players' bullets. The next BulletsUpdate consumes it and
		/// always clears it, so an entry that matches no bullet is dropped.
		/// </summary>
		public HashSet<BulletRemoval> bulletRemovalQueue;
		/// <summary>
		/// Holds every grenade, the local player's included, because grenades are only created from
		/// world packets. GrenadesShoot only sends a request.
		/// </summary>
		public HashSet<Grenade> grenades;

		// Misc Effects
		private ParticleEffect bloodSpatterEffect;

		private ParticleEffect baseExplosionEffect;
		private ParticleEffect baseSparksEffect;

		private ParticleEffect grenadeFlashEffect;
		private ParticleEffect grenadeSmokeEffect;

		/// <summary>
		/// Shader applied when the offscreen render is copied to the back buffer in Draw.
		/// </summary>
		private Effect desaturateEffect;

		// Misc Interface
		private Box drawFlash;
		/// <summary>
		/// Top-right warning shown while NetworkDelayed; ReloadContent positions it from its width
		/// and the screen width.
		/// </summary>
		private Label connectionStatus;

		#endregion
		#region Window stuffs

		/// <summary>
		/// The world, lights and particles are drawn here each frame, then copied to the screen.
		/// ReloadContent disposes and recreates it at the back buffer size.
		/// </summary>
		public RenderTarget2D render;
		/// <summary>
		/// Bands above and below a 1280x720-ratio area that fills the screen width, computed in
		/// ReloadContent.
		/// </summary>
		private Rectangle drawFovTop;
		private Rectangle drawFovBottom;

		/// <summary>
		/// Source rectangles in textureIcons for the reactor states; UpdateEntityReactors assigns
		/// them to drawRectangle.
		/// </summary>
		private Rectangle baseNormalRect;
		private Rectangle baseArmedRect;
		private Rectangle baseBlownRect;

		/// <summary>
		/// Station icons for each package type, chosen in NetworkGameWorldStations.
		/// </summary>
		private Rectangle stationRandomRect;
		private Rectangle stationHealthRect;
		private Rectangle stationAmmoRect;
		private Rectangle stationNoneRect;

		#endregion
		#region Screens

		/// <summary>
		/// Created in GameLoadUI and still null until then, which is why UnloadContent checks each
		/// one before removing it.
		/// </summary>
		public ScreenMultiplayerMenu screenMenu;
		public ScreenMultiplayerUiHUD screenHUD;
		public ScreenMultiplayerUiChat screenChat;
		public ScreenMultiplayerUiInfo screenInfo;
		public ScreenMultiplayerUiEvent screenEvent;
		public ScreenMultiplayerUiSpawn screenSpawn;
		public ScreenMultiplayerUiKillcam screenKillcam;
		public ScreenMultiplayerUiMinimap screenMinimap;
		public ScreenMultiplayerUiDiag screenDiag;
		/// <summary>
		/// Stays null for any mode that the switch in GameLoadUI does not list, such as Deathmatch.
		/// Code that casts it must only run in its matching mode.
		/// </summary>
		public Screen screenGameMode;
		#endregion
		#region Others

		// Client Variables
		public bool roundFinished = false;
		/// <summary>
		/// In toggle mode a key press flips it; otherwise it follows the key being held. While it
		/// is true, Update activates the player overlay every frame.
		/// </summary>
		public bool overlayToggled = false;
		public bool drawSpread = false;
		public bool drawPrimitiveLights = false;
		public bool drawPrimitiveHulls = false;

		/// <summary>
		/// A clone of an entry in skills made by SkillsReset, so state changes stay per life. It
		/// stays null when the server sent no skills, and each skill method returns early in that
		/// case.
		/// </summary>
		private Skill currentSkill;
		private byte currentWeaponSlot = 0;

		/// <summary>
		/// lastGrenadeSpawnCount holds the count from the latest spawn event. Every WeaponsReset
		/// copies it into currentGrenadeCount, which GrenadesShoot counts down.
		/// </summary>
		private byte currentGrenadeCount = 0;
		private byte lastGrenadeSpawnCount = 0;

		/// <summary>
		/// Remaining melee cooldown in seconds, set by MeleeShoot and counted down in
		/// WeaponsUpdate.
		/// </summary>
		private float meleeTime = 0f;
		private bool meleeLocked = false;

		#endregion
		#endregion
		#region LoadContent

		/// <summary>
		/// Starts a session. It loads the shared assets, creates the containers and particle
		/// effects, wires every Network event and picks the server address. It registers the
		/// console commands before connecting, then shows the loading screen until GameLoadCheck
		/// hides it.
		/// </summary>
		public override void LoadContent()
		{
			// Hides the screen the player came from; UnloadContent shows it again when leaving
			// without a restart.
			Manager.mainGroup.LastScreen.Hide(false);
			Manager.Console.Write("Starting a new multiplayer session...", ManagerConsole.COLOR_NORMAL);

			connectionStatus = new Label(Program.fontChat, "Connection problems...") { Visible = false, Color = Color.Red };

			// Load generics
			this.textureIcons = Manager.Content.Load<Texture2D>("GUI/Icons");
			this.texturePlayer = Manager.Content.Load<Texture2D>("Sprites/Player");
			this.textureDead = Manager.Content.Load<Texture2D>("Sprites/PlayerDead");
			this.desaturateEffect = Manager.Content.Load<Effect>("Effects/Desaturate");

			// Load variables
			this.crosshair = new Crosshair();
			this.crosshair.type = Manager.Configuration.mpCrosshairType;
			this.crosshair.color = Manager.Configuration.mpCrosshairColor;
			this.crosshair.translucent = Manager.Configuration.mpCrosshairTranslucent;

			this.scoresRound = new List<short>();
			this.scoresGlobal = new List<short>();
			this.skills = new List<Skill>();
			this.weapons = new List<Weapon>();
			this.bullets = new HashSet<Bullet>();
			this.bulletRemovalQueue = new HashSet<BulletRemoval>();
			this.grenades = new HashSet<Grenade>();
			this.particleEffects = new Dictionary<String, ParticleEffect>();

			this.drawFovTop = new Rectangle(0, 0, 0, 0);
			this.drawFovBottom = new Rectangle(0, 0, 0, 0);

			this.baseNormalRect = new Rectangle(96, 0, 32, 32);
			this.baseArmedRect = new Rectangle(96, 32, 32, 32);
			this.baseBlownRect = new Rectangle(96, 64, 32, 32);

			this.stationRandomRect = new Rectangle(224, 0, 32, 32);
			this.stationHealthRect = new Rectangle(224, 32, 32, 32);
			this.stationAmmoRect = new Rectangle(224, 64, 32, 32);
			this.stationNoneRect = new Rectangle(224, 96, 32, 32);

			// Load 2D cameras
			this.camera = new Camera(Manager.GraphicsDevice) { ZoomRes = 1f };
			// Chunk bounds depend on screen size and zoom, so they are recomputed on every zoom
			// change.
			this.camera.OnZoom += delegate
			{
				this.world.CalculateChunkBounds(Manager.Configuration.screenWidth, Manager.Configuration.screenHeight, this.camera.Zoom);
			};

			// Load rest of visuals
			this.GameLoadParticles();
			this.poemStack = new PoemStack();
			this.floatingScores = new FloatingScores();
			this.deadPlayers = new DeadPlayers();

			// Create misc new objects
			this.random = new Random();

			// Connect
			this.network = new Network(Manager);

			// World, stats, voice and remote console packets. Their handlers return early until
			// Running.
			this.network.OnGameWorld += this.NetworkGameWorld;
			this.network.OnGameStats += this.NetworkGameStats;
			this.network.OnGameVoip += this.NetworkGameVoip;
			this.network.OnGameRcon += this.NetworkGameRcon;

			// Handshake stages. Each handler sets one loaded flag and acknowledges to the server.
			this.network.OnConnectHello += this.NetworkConnectHello;
			this.network.OnConnectEntities += this.NetworkConnectEntities;
			this.network.OnConnectPlayers += this.NetworkConnectPlayers;
			this.network.OnConnectWeapons += this.NetworkConnectWeapons;
			this.network.OnConnectSkills += this.NetworkConnectSkills;
			this.network.OnConnectReady += this.NetworkConnectReady;

			// Download of a missing map or texture set requested by GameLoadMap; completing it
			// retries the map load.
			this.network.OnFileHeader += this.NetworkFileHeader;
			this.network.OnFileBytes += this.NetworkFileBytes;

			this.network.OnStatusConnected += this.NetworkStatusConnected;
			this.network.OnStatusDisconnected += this.NetworkStatusDisconnected;

			this.network.OnServerDisconnect += this.NetworkServerDisconnect;

			this.network.playerName = Manager.Configuration.mpPlayerName;

			// A remembered connection wins; otherwise each of ip, port and pass falls back from
			// the command-line argument to the configuration value on its own.
			if (Manager.lastConnectValid)
			{
				this.network.serverIP = Manager.lastConnectIP;
				this.network.serverPort = Manager.lastConnectPort;
				this.network.serverPass = Manager.lastConnectPass;
			}
			else
			{
				this.network.serverIP = Program.args["ip"] != null ? Program.args["ip"] : Manager.Configuration.serverIP;
				// Int32.Parse throws FormatException when the port argument is not a whole number.
				this.network.serverPort = Program.args["port"] != null ? Int32.Parse(Program.args["port"]) : Manager.Configuration.serverPort;
				this.network.serverPass = Program.args["pass"] != null ? Program.args["pass"] : Manager.Configuration.serverPass;
			}
			
			this.CreateConsoleCommands();
			
			this.network.Connect();

			Manager.Console.Write(String.Format("Connecting to host {0} at port {1}...", this.network.serverIP, this.network.serverPort), ManagerConsole.COLOR_NORMAL);

			// Send loading screen
			if (Manager.screenDefaultReasonTitle != "")
			{
				Manager.Loading.Write(Manager.screenDefaultReasonTitle, Manager.screenDefaultReasonMessage);
				Manager.screenDefaultReasonTitle = "";
				Manager.screenDefaultReasonMessage = "";
			}
			else
			{
				Manager.Loading.Write("Connecting", String.Format("Trying to reach {0}:{1}...", this.network.serverIP, this.network.serverPort));
			}

			Manager.Loading.Show();

			base.LoadContent();
		}
		/// <summary>
		/// Rebuilds everything sized by the screen. The connection label is positioned even before
		/// the session runs; the rest needs world, so it returns until Running.
		/// </summary>
		public override void ReloadContent()
		{
			this.connectionStatus.Position = new Vector2((Manager.Configuration.screenWidth - this.connectionStatus.Width) - 5, 5);

			if (!this.Running) return;

			this.camera.ZoomRes = this.camera.ZoomRes; // Recalculates given zoom
			// Regenerates the tile set textures, then the chunk and minimap prerenders that are
			// drawn from them, in that order.
			this.world.@set.LoadContent(Manager.GraphicsDevice, Globals.TextureMissing);
			this.world.PrerenderChunks(Manager.GraphicsDevice, Manager.Batch);
			this.world.PrerenderChunksMinimap(Manager.GraphicsDevice, Manager.Batch, Globals.TextureBlank);

			const float baseWidth = 1280;
			const float baseHeight = 720;

			// Scales the 1280x720 box to the screen width. At 1280x1024 the height stays 720 and
			// the top and bottom bands are (1024 - 720) / 2 = 152 pixels each; at 1920x1080 the
			// height becomes 1080 and both bands are 0 high.
			float newWidth = baseWidth * (Manager.Configuration.screenWidth / baseWidth);
			float newHeight = baseHeight * (Manager.Configuration.screenWidth / baseWidth);

			Rectangle safeZone = new Rectangle(0, (int)(Manager.Configuration.screenHeight - newHeight) / 2, (int)newWidth, (int)newHeight);

			this.drawFovTop = new Rectangle(0, 0, Manager.Configuration.screenWidth, safeZone.Y);
			this.drawFovBottom = new Rectangle(0, Manager.Configuration.screenHeight - safeZone.Y, Manager.Configuration.screenWidth, safeZone.Y);

			// Full-screen white box whose opacity each world packet sets from the player's flash
			// value.
			this.drawFlash = new Box(Globals.TextureBlank, Vector2.Zero, Manager.Configuration.screenWidth, Manager.Configuration.screenHeight, Color.White) { Opacity = 0f };
			// The old target is disposed before replacing it so resizes do not leak graphics
			// memory.
			if (this.render != null) this.render.Dispose();
			this.render = new RenderTarget2D(Manager.GraphicsDevice, Manager.Graphics.PreferredBackBufferWidth, Manager.Graphics.PreferredBackBufferHeight);
		}
		/// <summary>
		/// Tears the session down. It saves the loadout to the configuration, removes every
		/// sub-screen that was created, and then either starts a fresh session for a map change or
		/// returns to the previous screen and disconnects.
		/// </summary>
		public override void UnloadContent()
		{
			Manager.Console.Write("Unloading everything...", ManagerConsole.COLOR_NORMAL);

			Manager.Loading.Hide();

			base.UnloadContent();

			if (this.render != null) this.render.Dispose();

			if (this.player != null)
			{
				Manager.Console.Write("Saving player loadout...", ManagerConsole.COLOR_NORMAL);
				// In GunRace only the skill is saved, so the configured weapons are not
				// overwritten with the race's assigned weapons.
				if (this.world.mode == GameMode.GunRace)
					Manager.Configuration.mpPlayerSkill = this.player.skill;
				else
				{
					Manager.Configuration.mpPlayerWeaponPrimary = this.player.weaponPrimary;
					Manager.Configuration.mpPlayerWeaponSecondary = this.player.weaponSecondary;
					Manager.Configuration.mpPlayerGrenade = this.player.grenade;
					Manager.Configuration.mpPlayerSkill = this.player.skill;
				}
			}
			if (this.screenMenu != null)
				Manager.RemoveScreen(this.screenMenu);
			if (this.screenHUD != null)
				Manager.RemoveScreen(this.screenHUD);
			if (this.screenEvent != null)
				Manager.RemoveScreen(this.screenEvent);
			if (this.screenSpawn != null)
				Manager.RemoveScreen(this.screenSpawn);
			if (this.screenKillcam != null)
				Manager.RemoveScreen(this.screenKillcam);
			if (this.screenMinimap != null)
				Manager.RemoveScreen(this.screenMinimap);
			if (this.screenChat != null)
				Manager.RemoveScreen(this.screenChat);
			if (this.screenInfo != null)
				Manager.RemoveScreen(this.screenInfo);
			if (this.screenDiag != null)
				Manager.RemoveScreen(this.screenDiag);
			if (this.screenGameMode != null)
				Manager.RemoveScreen(this.screenGameMode);

			Manager.Console.Write("Unloaded everything.", ManagerConsole.COLOR_NORMAL);

			// roundFinished is set by NetworkServerDisconnect for a finished match or a restart,
			// and a new session replaces this one.
			if (this.roundFinished)
			{
				Manager.AddScreen(new ScreenMultiplayer(), ScreenState.Active);
			}
			else
			{
				// ExitContent may already have disconnected and cleared network; the check stops a
				// second Disconnect.
				if (this.network != null)
				{
					Manager.mainGroup.LastScreen.Show();

					this.network.Disconnect("Leaving");
					this.network = null;
				}
			}
		}

		#endregion
		#region Update

		/// <summary>
		/// Frame step. It pumps the network first so handshake packets can complete loading even
		/// before Running. While running it updates the mode objectives, the local player's
		/// collisions, remote players, local projectiles and particles. Otherwise it keeps polling
		/// GameLoadCheck.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			// Read before any handler below can change focus, so the whole frame uses one value.
			Boolean canFocus = Manager.CanFocus(this);

			Manager.Input.UpdateWithCamera(this.camera);
			this.crosshair.Update();

			this.network.Update();

			if (this.Running)
			{
				// Specific focus
				if (!Manager.IsActive)
				{
					if (canFocus && this.player.active)
						this.camera.Position = this.player.position;

					this.SkillsStop();
				}

				//If there is everything ready, update the client objects
				this.UpdateWorld(this.camera.Position);
				// Clears the chunk-to-player index. The remote player loop below rebuilds it, and
				// BulletsCollide reads it to find hit candidates.
				this.world.ClearChunkPlayers();

				// Only the current mode's objectives are updated, which keeps the cast in
				// UpdateEntityCaptures matched to the Domination screen.
				if (this.world.mode == GameMode.Domination)
					this.UpdateEntityCaptures();
				else if (this.world.mode == GameMode.BaseAttack)
					this.UpdateEntityReactors();
				else if (this.world.mode == GameMode.CaptureTheFlag)
					this.UpdateEntityFlags();
				else if (this.world.mode == GameMode.Predator)
					this.UpdatePredatorHeartbeats();

				if (this.player.active)
				{
					// Players
					this.player.chunks = this.world.ReturnChunks(this.player.rectInflated20);
					this.player.walls = this.world.ReturnRectWalls(this.player.chunks);

					// A bullet overlay stays visible for overlayTimeLimit seconds after a near
					// miss, then both flags drop.
					if (this.player.drawOverlayBullet)
					{
						this.player.drawOverlay = true;

						this.player.overlayTimeElapsed += Globals.Delta;
						if (this.player.overlayTimeElapsed >= this.player.overlayTimeLimit)
						{
							this.player.drawOverlayBullet = false;
							this.player.drawOverlay = false;
						}
					}
					if (this.overlayToggled)
						this.player.ActivateOverlay(true);

					// Touching a station queues a hit at the player's position; the server decides
					// the pickup and answers in a pickup stats event.
					if (this.world.CheckStationCollision(gameTime, this.player.chunks, this.player) != null)
						this.network.QueueStationHit(this.player.position);

					// Check boundries and set HUD stuff
					if (this.world.CheckSectionCollision(gameTime, this.player.chunks, this.player) != null)
					{
						this.screenHUD.ChangeOutOfBounds(true, (Int32)Math.Truncate(Math.Max(this.world.sectionCollisionFlood + 1, 0)));

						if (this.world.sectionCollisionFlood <= 0f)
							this.network.SendSuicideRequest(SuicideCause.OutOfBounds);
					}
					else
						this.screenHUD.ChangeOutOfBounds(false, 0);
				}

				// Remote players are interpolated toward their network positions and registered
				// into the chunks they overlap, so bullet tests can find them.
				foreach (KeyValuePair<Byte, Player> kvp in this.network.players)
					if (kvp.Value.active)
					{
						// Dumb players
						kvp.Value.UpdateVoip(Globals.Delta);
						kvp.Value.Interpolate(Manager.Configuration.clientInterp);
						this.world.RegisterPlayer(this.world.ReturnChunks(kvp.Value.rectInflated20), kvp.Key);

						// lastMoved is a countdown refreshed elsewhere. While it is positive the
						// player animates and can play footsteps; at zero or below it stands
						// still.
						if (kvp.Value.lastMoved > 0f)
						{
							kvp.Value.lastMoved -= Globals.Delta;
							kvp.Value.Animate(true);

							if (kvp.Value.Footstep)
								Manager.Sound.PlaySfxCue("Footstep", kvp.Value.position, true);
						}
						else
							kvp.Value.Animate(false);

						// Are we being shot by this player?
						if (kvp.Value.drawOverlayBullet)
						{
							kvp.Value.drawOverlay = true;
							kvp.Value.overlayTimeElapsed += Globals.Delta;

							if (kvp.Value.overlayTimeElapsed >= kvp.Value.overlayTimeLimit)
							{
								kvp.Value.drawOverlay = false;
								kvp.Value.drawOverlayBullet = false;
							}
						}

						// Are we allowed to see the player name?
						else
							if (this.SameTeam(kvp.Value, this.player) || (this.player.active && kvp.Value.render && Vector2.Distance(this.player.position, kvp.Value.position) < Consts.PLAYER_OVERLAY_DISTANCE))
								kvp.Value.drawOverlay = true;
							else
								kvp.Value.drawOverlay = false;
					}

				// Dumb world objects
				if (!this.NetworkDelayed)
				{
					this.SkillsUpdate();
					this.WeaponsUpdate();
					this.BulletsUpdate();
					this.GrenadesUpdate();
				}

				// Every registered effect is advanced, including effects with no live particles.
				foreach (KeyValuePair<String, ParticleEffect> kvp in this.particleEffects)
					kvp.Value.Update(Globals.Delta);

				this.deadPlayers.Update();
				this.floatingScores.Update();
				this.poemStack.Update(Globals.Delta);

				// The scoreboard key is only read while the game window has focus.
				if (Manager.IsActive)
					this.CheckCommonKeyScoreboard();

				// The crosshair replaces the system cursor only with focus, with the minimap
				// closed and before the match ends.
				this.SwapCrosshair(Manager.IsActive && canFocus && !this.screenMinimap.isToggled && !this.Endmatch);

				if (this.NetworkDelayed)
				{
					this.connectionStatus.Visible = true;

					// While delayed the local player is held at the last position the server sent.
					this.player.position = this.player.posnetwork;
				}
				else
					this.connectionStatus.Visible = false;
				
				// Alpha follows health scaled by 319, capped at 255, then truncated to a byte. At
				// 80 of 100 health it is 255, at 50 of 100 it is 159, and out of bounds it is 0. A
				// dead player gets 255.
				this.color.A = (Byte)(this.player.active ? MathHelper.Clamp(this.screenHUD.outOfBounds ? 0f : (this.player.health / this.player.healthMax) * 319f, 0f, 255f) : 255f);
			}
			else
			{
				// Polled every frame until every loading flag is set; it is not polled after the
				// match ends or the connection drops.
				if (!this.Endmatch && !this.Disconnected)
					this.GameLoadCheck();
			}
		}
		/// <summary>
		/// Reads controls only while running. During Endmatch everything except the chat keys is
		/// skipped.
		/// </summary>
		public override void UpdateInput(GameTime gameTime)
		{
			if (!this.Running)
				return;

			if (!this.Endmatch)
			{
				// Skill
				if (this.player.active)
				{
					// The skill runs while its key is held and is asked to stop on any frame it is
					// not.
					if (Manager.Input.KeyDown(Manager.Configuration.KEY_SKILL))
						this.SkillsShoot();
					else
						this.SkillsStop();

					// Input movement
					this.player.sprinting = Manager.Input.KeyDown(Manager.Configuration.KEY_SPRINT);
					this.player.Update(Manager);
				}
				else
					this.player.sprinting = false;

				// World updater
				this.camera.Position = this.player.position;
				this.UpdateWorld(this.camera.Position);

				if (this.player.active)
				{
					if (this.player.Footstep)
						Manager.Sound.PlaySfxCue("Footstep", this.player.position, true);

					if (Manager.Input.MouseMoved)
						this.crosshair.Position = Manager.Input.MouseScreenPos;

					// Weapons
					if (this.currentWeapon.gID == 255)
					{
						if (Manager.Input.MouseState.LeftButton == ButtonState.Pressed || Manager.Input.MouseState.RightButton == ButtonState.Pressed || Manager.Input.KeyDown(Manager.Configuration.KEY_MELEE))
							this.MeleeShoot();
						else if (Manager.Input.LeftClicked || Manager.Input.RightClicked || Manager.Input.KeyPressed(Manager.Configuration.KEY_MELEE))
							this.meleeFreeShot = true;
					}
					else
					{
						// Holding the left button fires. On a frame where it is not held but a
						// left click is reported, gCanShoot is re-armed after WeaponsShoot or
						// WeaponsReset cleared it.
						if (Manager.Input.MouseState.LeftButton == ButtonState.Pressed)
							this.WeaponsShoot();
						else if (Manager.Input.LeftClicked)
							this.currentWeapon.gCanShoot = true;

						if (Manager.Input.MouseState.RightButton == ButtonState.Pressed || Manager.Input.KeyDown(Manager.Configuration.KEY_MELEE))
							this.MeleeShoot();
						else if (Manager.Input.RightClicked || Manager.Input.KeyPressed(Manager.Configuration.KEY_MELEE))
							this.meleeFreeShot = true;
					}

					// Reload wins over switch when both keys are pressed in the same frame.
					if (Manager.Input.KeyPressed(Manager.Configuration.KEY_WEAPON_RELOAD))
						this.WeaponsReload();
					else if (Manager.Input.KeyPressed(Manager.Configuration.KEY_WEAPON_SWITCH))
						this.WeaponsSwitch();

					// Grenades
					if (Manager.Input.KeyPressed(Manager.Configuration.KEY_GRENADE))
						this.GrenadesShoot();

					// Overlay
					if (this.network.overlays)
					{
						if (Manager.Configuration.mpOverlayToggle)
						{
							if (Manager.Input.KeyPressed(Manager.Configuration.KEY_OVERLAY))
								this.overlayToggled = !this.overlayToggled;
						}
						else
							this.overlayToggled = Manager.Input.KeyDown(Manager.Configuration.KEY_OVERLAY);
					}
				}

				// Specific focus
				if (Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_CANCEL))
					this.screenMenu.Show();
			}

			this.CheckCommonKeyChat();
		}
		/// <summary>
		/// Sends the local player state and current weapon id once per frame after input has moved
		/// the player.
		/// </summary>
		public override void PostUpdate(GameTime gameTime)
		{
			//We'll send our user to the server, but only when the game is running and we
			//have controlled the delay the client has (so the player doesn't feel stuck
			//when it is not actually stuck).
			if (this.Running)
				if (!this.NetworkDelayed)
					this.network.SendWorldData(this.player, this.currentWeapon.gID);
		}

		#endregion
		#region Draw

		/// <summary>
		/// Draws the frame in three passes. The world, objectives, players, projectiles, lights and
		/// particles go into the render target with the camera matrix. That target is copied to the
		/// screen through desaturateEffect. Names, corpses and scores are then drawn in world space
		/// and the flash, crosshair and status label in screen space.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			if (!this.Running) return;

			// Update Camera
			this.camera.Update(this.random, Globals.Delta);

			// The minimap and the lightmaps render into their own targets before the main target
			// is bound, so they do not overwrite the scene.
			this.screenMinimap.RenderToTexture();

			// Updates lightmaps
			this.world.LightsDrawPrerender(Manager.GraphicsDevice, this.drawPrerenderLights);

			// Start lightmap effect for drawing lights
			this.world.LightsDrawBegin(Manager.GraphicsDevice, Manager.Batch, this.camera, this.drawPrerenderLights);

			Manager.GraphicsDevice.SetRenderTarget(this.render);
			Manager.GraphicsDevice.Clear(Color.Black);
			Manager.Batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, Manager.Configuration.samplerState, null, null, null, this.camera.Matrix);

			// World stuff
			// --- Tiles and Entities ---
			// * Because we have perspective rendering we need to render each layer individually to separate players behind/ahead tiles
			// and stuffs... *
			byte i;
			for (i = 0; i < this.world.layers; i++)
				this.world.Draw(Manager.Batch, i, this.drawPrerenderChunks);

			// Entities are culled against the camera bounds before drawing.
			foreach (EntityStation station in this.world.entityStations)
				if (this.camera.Bounds.Intersects(station.Rectangle))
					station.Draw(Manager.Batch, this.textureIcons);

			// --- Objectives ---
			switch (this.world.mode)
			{
				case GameMode.Domination:
					foreach (EntityCapture capture in this.world.entityCaptures)
						if (this.camera.Bounds.Intersects(capture.Rectangle))
							capture.Draw(Manager.Batch, this.textureIcons);
					break;
				case GameMode.BaseAttack:
					foreach (EntityReactor reactor in this.world.entityReactors)
						if (this.camera.Bounds.Intersects(reactor.Rectangle))
							reactor.Draw(Manager.Batch, this.textureIcons);
					break;
				case GameMode.CaptureTheFlag:
					foreach (EntityFlag flag in this.world.entityFlags)
						if (this.camera.Bounds.Intersects(flag.RectangleBase))
							flag.DrawBase(Manager.Batch, this.textureIcons);
					break;
			}

			// --- Players and Bullets ---
			// Dumb players
			foreach (KeyValuePair<Byte, Player> kvp in this.network.players)
				if (kvp.Value.active)
					kvp.Value.Draw(Manager.Batch);

			// We want to draw ourselves on top of the dumb players (if we are active)
			if (this.player.active)
				this.player.Draw(Manager.Batch);

			// We want to draw the carried flag on top of the player
			if (this.world.mode == GameMode.CaptureTheFlag)
				foreach (EntityFlag flag in this.world.entityFlags)
					if (this.camera.Bounds.Intersects(flag.Rectangle))
						flag.Draw(Manager.Batch, this.textureIcons);

			// Its bullets time!
			if (this.bullets.Count > 0)
				foreach (Bullet bullet in this.bullets)
					if (bullet.render)
						bullet.Draw(Manager.Batch);

			// Pow pow pow! (also boom boom boom!)
			if (this.grenades.Count > 0)
				foreach (Grenade grenade in this.grenades)
					if (grenade.render)
						grenade.Draw(Manager.Batch);

			Manager.Batch.End();

			// Draw the lightmaps
			this.world.LightsDrawEnd();

			// Draw the particles that are on camera
			if (this.drawParticles)
			{
				// Particles go into the same render target after the lights, using a copy of the
				// camera matrix because RenderEffect takes it by reference.
				Matrix matrix = this.camera.Matrix;
				foreach (KeyValuePair<String, ParticleEffect> kvp in this.particleEffects)
					this.particleRenderer.RenderEffect(kvp.Value, ref matrix);
			}

			Manager.GraphicsDevice.SetRenderTarget(null);
			Manager.GraphicsDevice.Clear(Color.Black);

			// The whole scene is copied with this.color as the tint, so the health-driven alpha
			// from Update reaches the desaturate shader.
			Manager.Batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, Manager.Configuration.samplerState, null, null, this.desaturateEffect);
			Manager.Batch.Draw(this.render, Vector2.Zero, this.color);
			Manager.Batch.End();

			// A second world-space batch after the copy keeps names, health bars, corpses and
			// floating scores out of the desaturate pass.
			Manager.Batch.Begin(SpriteSortMode.Texture, BlendState.AlphaBlend, Manager.Configuration.samplerState, null, null, null, this.camera.Matrix);

			// Player overlays (names and healthbars)
			if (this.network.overlays)
			{
				foreach (KeyValuePair<Byte, Player> kvp in this.network.players)
					if (kvp.Value.active && kvp.Value.drawOverlay)
						kvp.Value.DrawOverlay(Manager.Batch, true);

				if (this.player.active && this.player.drawOverlay)
					this.player.DrawOverlay(Manager.Batch, Manager.Configuration.mpOverlayName);
			}

			// Dead players
			if (this.deadPlayers.deadPlayerList.Count > 0)
				this.deadPlayers.Draw(Manager.Batch, this.textureDead);

			// Floating scores
			this.floatingScores.Draw(Manager.Batch);

			Manager.Batch.End();

			// We want the GUI up front for all screens, so we create a new SpriteBatch for that.
			Manager.Batch.Begin();

			this.drawFlash.Draw(Manager.Batch);

			if (this.crosshair.visible)
				this.crosshair.Draw(Manager.Batch);

			this.connectionStatus.Draw(Manager.Batch);

			Manager.Batch.End();
		}

		#endregion

		#region Memory

		/// <summary>
		/// Leaves the server when the screen exits; the null check matches the one in
		/// UnloadContent.
		/// </summary>
		public override void ExitContent()
		{
			if (this.network != null)
			{
				this.network.Disconnect("Leaving");
				this.network = null;
			}

			base.ExitContent();
		}

		#endregion

		#region Custom

		#region Game - Particler Stuffs

		/// <summary>
		/// Builds the shared effects for blood, reactor explosions and reactor sparks, and
		/// registers each one in particleEffects under a fixed key. Registering them there is what
		/// makes Update advance them and Draw render them. Each effect must be initialised and
		/// loaded before it is triggered.
		/// </summary>
		private void GameLoadParticles()
		{
			particleRenderer = new SpriteBatchRenderer { GraphicsDeviceService = Manager.Graphics };
			particleRenderer.LoadContent(Manager.Content);

			this.bloodSpatterEffect = new ParticleEffect
			{
				new Emitter
				{
					BlendMode = EmitterBlendMode.Alpha,
					Budget = 500,
					Term = 0.18f,
					ReleaseQuantity = 6,
					ReleaseScale = new VariableFloat { Value = 24, Variation = 32 },
					ReleaseSpeed = new VariableFloat { Value = 100, Variation = 300 },
					ReleaseColour = new VariableFloat3 { Value = Vector3.UnitX },
					ParticleTextureAssetName = "Particles/PixelBurst",
					Modifiers = new ModifierCollection
					{
						new OpacityFastFadeModifier(),
					}
				}
			};
			this.bloodSpatterEffect.Initialise();
			this.bloodSpatterEffect.LoadContent(Manager.Content);
			this.particleEffects.Add("blood_spatter_effect", this.bloodSpatterEffect);

			// Four emitters fire together on Trigger: a smoke ring, additive flames, sparks and
			// one large flash particle.
			this.baseExplosionEffect = new ParticleEffect
			{
				new CircleEmitter
				{
					Name = "Smoke Trail",
					BlendMode = EmitterBlendMode.Alpha,
					Budget = 500,
					Term = 1.5f,
					ReleaseQuantity = 16,
					ReleaseScale = new VariableFloat { Value = 48, Variation = 0 },
					ReleaseSpeed = new VariableFloat { Value = 0, Variation = 128 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(0.4f, 0.4f, 0.4f), Variation = Vector3.Zero },
					ReleaseOpacity = new VariableFloat { Value = 1, Variation = 0 },
					ParticleTextureAssetName = "Particles/Cloud002",
					Modifiers = new ModifierCollection
					{
						new OpacityModifier { Initial = 0.5f, Ultimate = 0f },
						new ScaleModifier { InitialScale = 96, UltimateScale = 255 },
						new DampingModifier { DampingCoefficient= 1 },
						new RotationRateModifier { InitialRate = 1f, FinalRate = 0f },
						new ColourModifier{ InitialColour = new Vector3(0.1f, 0.05f, 0.03f), UltimateColour = new Vector3(0.3f, 0.3f, 0.3f) }
					},
					Radius = 1f,
					Ring = true,
					Radiate = true,
				},
				new CircleEmitter
				{
					Name = "Flames",
					BlendMode = EmitterBlendMode.Additive,
					Budget = 1000,
					Term = 0.24f,
					ReleaseQuantity = 96,
					ReleaseScale = new VariableFloat { Value = 196, Variation = 64 },
					ReleaseSpeed = new VariableFloat { Value = 0, Variation = 140 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(1f, 0.5f, 0f), Variation = new Vector3(0.4f, 0f, 0f) },
					ReleaseRotation = new VariableFloat { Value = 3.14f, Variation = 3.14f },
					ReleaseOpacity = new VariableFloat { Value = 1, Variation = 0 },
					ParticleTextureAssetName = "Particles/PixelBurst",
					Modifiers = new ModifierCollection
					{
						new OpacityModifier { Initial= 0.8f, Ultimate= 0f },
						new RotationModifier { RotationRate = 2 },
						new ScaleModifier { InitialScale = 80, UltimateScale = 224 },
					},
					Radius = 4,
					Ring = true,
					Radiate = true,
				},
				new Emitter
				{
					Name = "Sparks",
					BlendMode = EmitterBlendMode.Additive,
					Budget = 300,
					Term = 0.38f,
					ReleaseQuantity = 60,
					ReleaseScale = new VariableFloat { Value = 6, Variation = 2 },
					ReleaseSpeed = new VariableFloat { Value = 0, Variation = 260 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(1f, 224f / 255f, 192f / 255f), Variation = Vector3.Zero },
					ReleaseOpacity = new VariableFloat { Value = 1, Variation = 0 },
					ParticleTextureAssetName = "Particles/PixelBurst",
					Modifiers = new ModifierCollection
					{
						new OpacityModifier{ Initial = 1, Ultimate = 0.6f }
					}
				},
				new Emitter
				{
					Name = "Flash",
					BlendMode = EmitterBlendMode.Additive,
					Budget = 32,
					Term = 0.17f,
					ReleaseQuantity = 1,
					ReleaseScale = new VariableFloat { Value = 274, Variation = 0 },
					ReleaseSpeed = new VariableFloat { Value = 100, Variation = 0 },
					ReleaseOpacity = new VariableFloat { Value = 0.5f, Variation = 0 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(1, 1, 1), Variation = Vector3.Zero },
					ParticleTextureAssetName = "Particles/Particle005",
					Modifiers = new ModifierCollection
					{
						new OpacityModifier{ Initial = 1f, Ultimate = 0f }
					}
				}
			};
			this.baseExplosionEffect.Initialise();
			this.baseExplosionEffect.LoadContent(Manager.Content);
			this.particleEffects.Add("base_explosion_effect", this.baseExplosionEffect);

			this.baseSparksEffect = new ParticleEffect
			{
				new Emitter
				{
					Name = "Sparks",
					BlendMode = EmitterBlendMode.Additive,
					Budget = 300,
					Term = 0.32f,
					ReleaseQuantity = 6,
					ReleaseScale = new VariableFloat { Value = 4, Variation = 2 },
					ReleaseSpeed = new VariableFloat { Value = 0, Variation = 64 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(1f, 224f / 255f, 192f / 255f), Variation = Vector3.Zero },
					ReleaseOpacity = new VariableFloat { Value = 1, Variation = 0 },
					ParticleTextureAssetName = "Particles/PixelBurst",
					Modifiers = new ModifierCollection
					{
						new OpacityModifier{ Initial = 1, Ultimate = 0.6f }
					}
				},
				new Emitter
				{
					Name = "Flash",
					BlendMode = EmitterBlendMode.Additive,
					Budget = 32,
					Term = 0.1f,
					ReleaseQuantity = 1,
					ReleaseScale = new VariableFloat { Value = 24, Variation = 0 },
					ReleaseSpeed = new VariableFloat { Value = 100, Variation = 0 },
					ReleaseOpacity = new VariableFloat { Value = 0.5f, Variation = 0 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(1, 1, 1), Variation = Vector3.Zero },
					ParticleTextureAssetName = "Particles/Particle005",
					Modifiers = new ModifierCollection
					{
						new OpacityModifier{ Initial = 1f, Ultimate = 0f }
					}
				}
			};
			this.baseSparksEffect.Initialise();
			this.baseSparksEffect.LoadContent(Manager.Content);
			this.particleEffects.Add("base_sparks_effect", this.baseSparksEffect);
		}

		#endregion
		#region Game - Loader Stuffs

		/// <summary>
		/// Loads the map named by the server and prerenders its world. On success it reports the
		/// map and texture set hashes with the saved loadout, then sets loadedMap. On failure it
		/// reads world.fileError: a missing map or texture set is requested from the server, and
		/// NetworkFileBytes calls this method again once the download is complete. Any other error
		/// ends the session with an alert.
		/// </summary>
		private void GameLoadMap(String file)
		{
			Manager.Console.Write("Loading map \"" + this.network.serverMap + "\"...", ManagerConsole.COLOR_NORMAL);
			Manager.Loading.Write("Loading", String.Format("Loading map \"{0}\"...", this.network.serverMap));

			try
			{
				// A new World is created on every attempt, so a retry after a download starts
				// clean.
				this.world = new World();

				this.world.LoadMap(file, Globals.Path);
				this.world.LoadContent(Manager.GraphicsDevice, Globals.TextureMissing);
				this.world.InitializeKrypton(Manager.GraphicsDevice, Manager.Content.Load<Effect>("Effects/LightEffect"));
				this.world.GenerateWorld(Manager, this.poemStack);

				Manager.Console.Write("Map loaded.", ManagerConsole.COLOR_NORMAL);
				// The server receives the map hashes and the configured loadout before any entity,
				// weapon or player data arrives.
				this.network.SendMapLoaded(this.world.hash, this.world.@set.globalHash, Manager.Configuration.mpPlayerWeaponPrimary, Manager.Configuration.mpPlayerWeaponSecondary, Manager.Configuration.mpPlayerGrenade, Manager.Configuration.mpPlayerSkill);

				this.loadedMap = true;

				Manager.Loading.Write("Loading", "Waiting for server auth...");
				Manager.Loading.Show();
				Manager.Console.Write("Waiting for more data...", ManagerConsole.COLOR_NORMAL);
			}
			catch (Exception ex)
			{
				switch (this.world.fileError)
				{
					case FileStatus.MissingMap:
						Manager.Loading.Write("Map file missing", "Waiting for server to send it");
						this.network.SendFileMissing(FileStatus.MissingMap);
						break;
					case FileStatus.MissingSet:
						Manager.Loading.Write("Texture set missing", "Waiting for server to send it");
						this.network.SendFileMissing(FileStatus.MissingSet, this.world.@set.errorFile);
						break;
					// Any other failure disconnects with the file and exception text, removes this
					// screen and shows the message.
					default:
						this.network.Disconnect(String.Format("Error loading {0}:\n{1}", file, ex.Message));
						Manager.RemoveScreen(this);
						Manager.ShowAlert("Error loading map", ex.Message);
						break;
				}
			}
		}
		/// <summary>
		/// Creates every sub-screen with a back reference to this session and the mode screen for
		/// modes that have one, then registers them with the Manager. Killcam, info, chat, menu and
		/// diagnostics start inactive. It sets loadedUI, which Running needs.
		/// </summary>
		private void GameLoadUI()
		{
			Manager.Console.Write("Initializing UI...", ManagerConsole.COLOR_NORMAL);

			this.screenMenu = new ScreenMultiplayerMenu(this);
			this.screenHUD = new ScreenMultiplayerUiHUD(this);
			this.screenEvent = new ScreenMultiplayerUiEvent(this);
			this.screenSpawn = new ScreenMultiplayerUiSpawn(this);
			this.screenChat = new ScreenMultiplayerUiChat(this);
			this.screenInfo = new ScreenMultiplayerUiInfo(this);
			this.screenDiag = new ScreenMultiplayerUiDiag(this);
			this.screenKillcam = new ScreenMultiplayerUiKillcam(this);
			this.screenMinimap = new ScreenMultiplayerUiMinimap(this);
			switch (this.world.mode)
			{
				case GameMode.CaptureTheFlag:
					this.screenGameMode = new ScreenMultiplayerUiModeCaptureTheFlag(this);
					break;
				case GameMode.Domination:
					this.screenGameMode = new ScreenMultiplayerUiModeDomination(this);
					break;
				case GameMode.BaseAttack:
					this.screenGameMode = new ScreenMultiplayerUiModeBaseAttack(this);
					break;
				case GameMode.Predator:
					this.screenGameMode = new ScreenMultiplayerUiModePredator(this);
					break;
				case GameMode.GunRace:
					this.screenGameMode = new ScreenMultiplayerUiModeGunRace(this);
					break;
			}

			Manager.AddScreen(this.screenKillcam, ScreenState.Inactive);
			Manager.AddScreen(this.screenSpawn);
			Manager.AddScreen(this.screenInfo, ScreenState.Inactive);

			if (this.screenGameMode != null)
				Manager.AddScreen(this.screenGameMode);

			Manager.AddScreen(this.screenHUD);
			Manager.AddScreen(this.screenEvent);
			Manager.AddScreen(this.screenMinimap);
			Manager.AddScreen(this.screenChat, ScreenState.Inactive);
			Manager.AddScreen(this.screenMenu, ScreenState.Inactive);
			Manager.AddScreen(this.screenDiag, ScreenState.Inactive);

			this.loadedUI = true;

			Manager.Console.Write("UI initialized.", ManagerConsole.COLOR_NORMAL);
		}

		/// <summary>
		/// The final loading step, run once every server flag is set. The order matters: GameLoadUI
		/// makes loadedUI true, status becomes Playing, so ReloadContent at the end sees Running
		/// and builds the prerenders and the render target.
		/// </summary>
		private void GameLoadCheck()
		{
			if (!this.Initialized)
				return;

			// Generate everything else that needs to happen at the last moment
			Manager.ForceReload = true;

			Manager.Loading.Write("Loading", "Generating interfaces...");
			Manager.Console.Write("Loading interfaces...", ManagerConsole.COLOR_NORMAL);
			this.GameLoadUI();

			// The camera starts where the server says, so the first world update and prerender
			// cover that area.
			this.camera.Position = this.network.cameraPosition;
			this.camera.ZoomRes = this.network.cameraZoom;
			this.UpdateWorld(this.camera.Position);

			Manager.Loading.Write("Loading", "Generating prerenders...");
			Manager.Console.Write("Prerendering the world...", ManagerConsole.COLOR_NORMAL);

			// Some transitions
			this.status = MultiplayerStatus.Playing;
			this.State = ScreenState.Active;

			// Automatically send ready flag (so the client doesn't have to stay idle)
			this.network.SendReady();

			// Clears any pending spawn request and opens the map menu in the spawn screen group.
			this.network.spawnRequestSent = false;
			Manager.Loading.Hide();
			this.screenSpawn.Group.Open(new ScreenMultiplayerMenuMap(this), true, true);

			// Load/Unload
			this.WeaponsReset();

			Manager.Console.Write("Garbage-collected and loaded.", ManagerConsole.COLOR_NORMAL);

			this.ReloadContent();
		}

		#endregion
		#region Game - World

		/// <summary>
		/// Moves the sound listener with the view and lets the world update around the same point.
		/// </summary>
		public void UpdateWorld(Vector2 position)
		{
			Manager.Sound.Position = position;
			this.world.Update(position);
		}
		/// <summary>
		/// Domination only, because it casts screenGameMode to the Domination screen. While the
		/// local player stands on a point that is capturing or neutralizing, it beeps when the
		/// progress decile changes. Every point's light takes its owning team's color.
		/// </summary>
		public void UpdateEntityCaptures()
		{
			ScreenMultiplayerUiModeDomination screen = (ScreenMultiplayerUiModeDomination)this.screenGameMode;

			foreach (EntityCapture capture in this.world.entityCaptures)
			{
				// For the captures played SFX obviously depend on where you are
				if (this.player.capture == capture &&
					(capture.state == EntityCaptureState.Neutralizing || capture.state == EntityCaptureState.Capturing))
				{
					// Rounds progress up to the next multiple of ten: 43 becomes 50 and 60 stays
					// 60. Capturing beeps at every step; neutralizing only at 30, 60 and 90.
					// lastBeeped stops the same step from beeping twice.
					Byte round = (Byte)(Math.Ceiling(((Decimal)capture.percentage / 10)) * 10);
					if (screen.lastBeeped == round || round < 0 || round > 100)
						continue;

					if ((capture.state == EntityCaptureState.Capturing && round % 10 == 0) || (capture.state == EntityCaptureState.Neutralizing && round % 30 == 0))
					{
						Manager.Sound.PlaySfxCue("Capture_Progress", this.camera.Position);
						screen.lastBeeped = round;
					}
				}

				// Light color is defined by the team holding it
				switch (capture.Team)
				{
					case Team.TeamA:
						capture.light.Color = Consts.COLOR_OVERLAY_A;
						break;
					case Team.TeamB:
						capture.light.Color = Consts.COLOR_OVERLAY_B;
						break;
					default:
						capture.light.Color = Color.White;
						break;
				}
			}
		}
		/// <summary>
		/// Drives each reactor's sprite, light and sounds from the state the server sent. Armed and
		/// defusing reactors beep and flash faster as arming progresses. Blown reactors spark at
		/// random times. Others show a steady blue light.
		/// </summary>
		public void UpdateEntityReactors()
		{
			foreach (EntityReactor reactor in this.world.entityReactors)
			{
				switch (reactor.state)
				{
					case EntityReactorState.Defusing:
					case EntityReactorState.Armed:
						// The flash timer only advances below 90 percent. After the first beep
						// past that point it stays at zero, so as long as BASE_FLASH_LIMIT is
						// positive the reactor stays lit at full intensity.
						reactor.armedLightElapsed += reactor.armedPercentage < 90 ? Globals.Delta : 0f;
						reactor.lastBeepedArmedElapsed += Globals.Delta;

						if (reactor.lastBeepedArmedElapsed >= reactor.lastBeepedArmedNext)
						{
							float interm = Consts.BASE_SOUND_INTERVAL_STANDARD;
							float lightp = (1f - reactor.armedPercentage / 100);
							string sfx = "Base_Armed1";
							if (reactor.armedPercentage >= Consts.BASE_SOUND_START_ALTERNATE)
							{
								sfx = "Base_Armed2";
								interm = Consts.BASE_SOUND_INTERVAL_ALTERNATE;
								lightp = 0.55f;
							}
							// lastBeepedArmedNext is an absolute point on the ever-growing beep
							// timer. Below the alternate threshold the gap is the standard
							// interval times (1 - armed/100), so at 40 percent the next beep comes
							// after 0.6 standard intervals. Above the threshold the gap is always
							// 0.55 alternate intervals.
							reactor.lastBeepedArmedNext = reactor.lastBeepedArmedElapsed + (interm * lightp);
							reactor.drawRectangle = this.baseArmedRect;
							reactor.armedLightElapsed = 0f;

							// Light
							reactor.light.Intensity = 1f;
							reactor.light.Color = Color.Red;
							reactor.light.IsOn = true;

							Manager.Sound.PlaySfxCue(sfx, reactor.position, true);
						}

						// Intensity fades linearly from 1 to 0 over BASE_FLASH_LIMIT seconds after
						// each beep; after that the light is turned off and the normal sprite is
						// shown.
						if (reactor.armedLightElapsed < Consts.BASE_FLASH_LIMIT)
						{
							reactor.drawRectangle = this.baseArmedRect;

							// Light
							reactor.light.Intensity = 1f - (reactor.armedLightElapsed / Consts.BASE_FLASH_LIMIT);
						}
						else
						{
							reactor.drawRectangle = this.baseNormalRect;

							// Light
							reactor.light.Intensity = 0f;
							reactor.light.IsOn = false;
						}
						break;
					case EntityReactorState.Blown:
						reactor.armedParticleElapsed -= Globals.Delta;
						reactor.drawRectangle = this.baseBlownRect;

						// Light
						reactor.light.IsOn = false;

						// Sparks repeat after a random 0.3 to 5.3 seconds. The sound plays even
						// off camera; the particles only when the reactor is on screen.
						if (reactor.armedParticleElapsed <= 0)
						{
							if (this.camera.Bounds.Intersects(reactor.Rectangle))
								this.baseSparksEffect.Trigger(reactor.position);

							Manager.Sound.PlaySfxCue("Base_Spark", reactor.position, true);

							reactor.armedParticleElapsed = 0.3f + ((Single)this.random.NextDouble() * 5f);
						}
						break;
					default:
						reactor.drawRectangle = this.baseNormalRect;

						// Light
						reactor.light.IsOn = true;
						reactor.light.Color = Color.LightBlue;
						reactor.light.Intensity = 0.5f;
						break;
				}

				// Sound indicators
				if (reactor.state == EntityReactorState.Arming || reactor.state == EntityReactorState.Defusing)
				{
					Byte action = (Byte)Math.Ceiling((Decimal)reactor.activityPercentage / 10);

					if (reactor.lastBeepedAction != action)
					{
						Manager.Sound.PlaySfxCue("Base_Arming", reactor.position, true);

						reactor.lastBeepedAction = action;
					}
				}
			}
		}
		/// <summary>
		/// Recomputes every frame which flag, if any, the local player carries. It clears
		/// player.flag first, then sets it while moving carried flags onto their carrier. A flag
		/// held by an unknown player index keeps its last position and its light does not move.
		/// </summary>
		public void UpdateEntityFlags()
		{
			this.player.flag = null;

			foreach (EntityFlag flag in this.world.entityFlags)
			{
				if (flag.state == EntityFlagState.Player)
				{
					Player player;
					if (this.network.playerIndex == flag.player)
					{
						player = this.player;
						this.player.flag = flag;
					}
					else if (this.network.players.ContainsKey(flag.player))
					{
						player = this.network.players[flag.player];
					}
					else
						continue;

					flag.position = player.position;
				}

				flag.light.Position = flag.position;
			}
		}
		/// <summary>
		/// Predator only: a local player on TeamB hears every active TeamA player's heartbeat.
		/// Beats come in pairs. After the first beat of a pair, the gap is
		/// SOUND_HEARTBEAT_INTERVAL_BETWEEN. After the second, the gap is distance times
		/// DISTANCE_TIME over DISTANCE_LENGTH, never below INTERVAL_MIN, so closer hunters beat
		/// faster.
		/// </summary>
		public void UpdatePredatorHeartbeats()
		{
			if (!this.player.active || this.player.team != Team.TeamB)
				return;

			foreach (KeyValuePair<Byte, Player> kvp in this.network.players)
				if (kvp.Value.active && kvp.Value.team == Team.TeamA)
				{
					float distance = Vector2.Distance(this.player.position, kvp.Value.position);
					float length = kvp.Value.secondHeartbeat ? Consts.SOUND_HEARTBEAT_INTERVAL_BETWEEN : Math.Max(Consts.SOUND_HEARTBEAT_INTERVAL_MIN, (distance * Consts.SOUND_HEARTBEAT_DISTANCE_TIME / Consts.SOUND_HEARTBEAT_DISTANCE_LENGTH));

					kvp.Value.lastHeartbeat += Globals.Delta;
					if (kvp.Value.lastHeartbeat >= length)
					{
						kvp.Value.lastHeartbeat = 0f;
						kvp.Value.secondHeartbeat = !kvp.Value.secondHeartbeat;

						Manager.Sound.PlaySfxCue("Heartbeat", kvp.Value.position, true);
					}
				}
		}

		#endregion
		#region Game - Player

		/// <summary>
		/// Switches the local player between dead and alive. On death it opens the killcam, or the
		/// spawn screen when the killcam is off or chat input or the menu is open. It starts the
		/// respawn wait, resets weapons and deactivates the player. On spawn it closes the spawn
		/// screen, refreshes the HUD and re-arms the loadout.
		/// </summary>
		public void SwapPlayerState(Boolean value, Int16 wait = 5, Boolean killcam = true)
		{
			if (!value)			
			{
				Boolean showedKillcam = false;

				Screen screen = this.screenSpawn;
				if (killcam && !this.screenChat.visibleInput && !this.screenMenu.Updating)
				{
					this.screenKillcam.Show();

					screen = this.screenKillcam;
					showedKillcam = true;
				}

				screen.Show();

				this.screenMenu.itemSuicide.enabled = false;
				// The second argument is true only when the killcam was not shown.
				this.screenSpawn.Reactivate(wait, !showedKillcam);
				this.WeaponsReset();
				this.player.Deactivate();

				this.CanFocus = false;
			}
			else
			{
				this.screenMenu.itemSuicide.enabled = true;
				this.screenSpawn.Deactivate(true);
				// The HUD is filled from the previous currentWeapon; the WeaponsReset(true) that
				// follows overwrites its weapon and ammo fields with the fresh loadout.
				this.screenHUD.Reactivate(this.currentWeapon.name, (Int32)this.player.health, (Int32)this.player.healthMax, this.currentWeapon.gAmmoCurrent, this.currentWeapon.bulletRounds, this.currentWeapon.gAmmoRemaining);

				this.WeaponsReset(true);

				this.camera.ZoomRes = 0.9f;
				this.CanFocus = true;
			}
		}
		/// <summary>
		/// Every player's textures are re-chosen against the local player's team, so a team change
		/// reaches all players. Only the local player passes true.
		/// </summary>
		public void SwapPlayerTextures()
		{
			foreach (KeyValuePair<Byte, Player> kvp in this.network.players)
			{
				kvp.Value.Swap(this.world.mode, this.player.team, false, this.network.gunRaceAll);
			}
			this.player.Swap(this.world.mode, this.player.team, true, this.network.gunRaceAll);
		}

		#endregion
		#region Game - Crosshair

		/// <summary>
		/// The crosshair and the system mouse cursor are always opposites. The HUD is inactive
		/// while the spawn screen or the menu is updating, or after the match ends.
		/// </summary>
		public void SwapCrosshair(Boolean value)
		{
			this.crosshair.visible = value;

			Manager.IsMouseVisible = !value;
			this.screenHUD.State = this.screenSpawn.Updating || this.screenMenu.Updating || this.Endmatch ? ScreenState.Inactive : ScreenState.Active;
		}

		#endregion
		#region Game - Floating Scores

		/// <summary>
		/// Places a floating score inside the camera view inset by 20 pixels and picks where it
		/// drifts to.
		/// </summary>
		private FloatingScore CreateScore(Vector2 position, String score, float lifeSpan, Color color, float horizontalOffset = Consts.FSCORE_HORIZONTAL_OFFSET, float verticalOffset = Consts.FSCORE_VERTICAL_OFFSET)
		{
			BoundingRect restrain = new BoundingRect(this.camera.Bounds.X + 20, this.camera.Bounds.Y + 20, this.camera.Bounds.Width - 40, this.camera.Bounds.Height - 40);
			Vector2 positionRestrained = new Vector2(MathHelper.Clamp(position.X, restrain.Left, restrain.Right), MathHelper.Clamp(position.Y, restrain.Top, restrain.Bottom));

			// The random horizontal drift only points back into view. A point clamped from the
			// right drifts left by 0 to horizontalOffset, one clamped from the left drifts right,
			// and an inside point may go either way. It rises by verticalOffset unless it was
			// clamped down from above the view.
			float hOffset = MathHelper.Lerp((positionRestrained.X < position.X) ? 0 : -horizontalOffset, (positionRestrained.X > position.X) ? 0 : horizontalOffset, (float)this.random.NextDouble());
			Vector2 positionEnd  = new Vector2(positionRestrained.X - hOffset, positionRestrained.Y - ((positionRestrained.Y <= position.Y) ? verticalOffset : 0));

			return new FloatingScore { positionStart = positionRestrained, positionEnd = positionEnd, LifeSpan = lifeSpan, score = score, color = color };
		}

		#endregion
		#region Is - Endround/Endmatch

		/// <summary>
		/// Clears the field for a new round. Bullets are only flagged here, so the next
		/// BulletsUpdate removes them and their lights. Grenades and their lights are removed at
		/// once.
		/// </summary>
		public void TriggerEndround(Boolean end)
		{
			if (!end)
				return;

			if (this.screenKillcam.Showing)	
				this.screenKillcam.Hide(false);

			this.screenSpawn.Group.CloseGroup(true);

			foreach (Bullet bullet in this.bullets)
			{
				bullet.remove = true;
				bullet.render = false;
				bullet.sound = false;
			}
			foreach (Grenade grenade in this.grenades)
			{
				grenade.remove = true;
				grenade.render = false;
				grenade.sound = false;
				this.world.krypton.LightsDynamic.Remove(grenade.light);
			}
			this.grenades.Clear();

			Manager.Console.Write("Round restarted...", ManagerConsole.COLOR_NORMAL);
		}
		/// <summary>
		/// Removes the in-game HUD, minimap, killcam, spawn and menu screens and shows the
		/// end-of-match info screen. The fields still reference these screens, and Update keeps
		/// reading screenMinimap and screenHUD.
		/// </summary>
		public void TriggerEndmatch(Boolean end)
		{
			if (!end) 
				return;

			Manager.RemoveScreen(this.screenHUD);
			Manager.RemoveScreen(this.screenMinimap);
			Manager.RemoveScreen(this.screenKillcam);
			Manager.RemoveScreen(this.screenSpawn);
			Manager.RemoveScreen(this.screenMenu);

			this.screenInfo.State = ScreenState.Active;
			this.screenInfo.TriggerEndmatch();
		}
		/// <summary>
		/// Treats a player as never on their own team, and nobody as a teammate in Deathmatch or in
		/// a GunRace with gunRaceAll. SameTeam(a, a) is therefore false.
		/// </summary>
		public Boolean SameTeam(Player player1, Player player2)
		{
			if (player1 == player2) return false;
			if (this.world.mode == GameMode.Deathmatch) return false;
			if ((this.world.mode == GameMode.GunRace && this.network.gunRaceAll)) return false;
			return player1.team == player2.team;
		}

		#endregion
		#region Common - Key Press

		/// <summary>
		/// The toggle key shows or hides chat messages; either chat key opens input. It is checked
		/// even during Endmatch.
		/// </summary>
		public void CheckCommonKeyChat()
		{
			if (!this.Running) return;

			if (Manager.Input.KeyPressed(Manager.Configuration.KEY_CHAT_TOGGLE))
			{
				this.screenChat.ToggleMessages(!this.screenChat.Showing);
			}
			else if (Manager.Input.KeyPressed(Manager.Configuration.KEY_CHAT_TO_ALL)  ||
					 Manager.Input.KeyPressed(Manager.Configuration.KEY_CHAT_TO_TEAM))
				this.screenChat.ToggleWrite(true);
		}
		/// <summary>
		/// Only during Playing: the info screen shows while the key is held and hides otherwise.
		/// </summary>
		public void CheckCommonKeyScoreboard()
		{
			if (!this.Playing) return;

			if (Manager.Input.KeyDown(Manager.Configuration.KEY_SCOREBOARD))
				this.screenInfo.State = ScreenState.Active;
			else
				this.screenInfo.State = ScreenState.Inactive;
		}

		#endregion
		#region Console

		/// <summary>
		/// Registers this session's console commands with this screen as their owner. Commands that
		/// use sub-screens or the server check Running first; the prerender and interpolation ones
		/// do not.
		/// </summary>
		private void CreateConsoleCommands()
		{
			// Common functions
			Manager.Console.AddFunction(this, "draw.diag", delegate(ConsoleCommand command, ConsoleFunction function)
			{
				if (!this.Running) return;

				if (this.screenDiag.Showing)
					this.screenDiag.Hide(false);
				else
					this.screenDiag.Show();

				Manager.Console.Write(String.Format("draw.diag is now {0}", this.screenDiag.Showing), ManagerConsole.COLOR_NORMAL);
			}, "Shows the network diagnostics window.", "draw.diag");

			// Debug draw functions
			Manager.Console.AddFunction(this, "draw.prerender.chunks", delegate(ConsoleCommand command, ConsoleFunction function)
			{
				this.drawPrerenderChunks = !this.drawPrerenderChunks;

				Manager.Console.Write(String.Format("draw.prerender.chunks is now {0}", this.drawPrerenderChunks), ManagerConsole.COLOR_NORMAL);
			}, "Determines if the game should show prerendered chunks or render each tile individually each frame.", "draw.prerender.chunks");
			Manager.Console.AddFunction(this, "draw.prerender.chunks.force", delegate(ConsoleCommand command, ConsoleFunction function)
			{
				this.world.PrerenderChunks(Manager.GraphicsDevice, Manager.Batch);
				this.world.PrerenderChunksMinimap(Manager.GraphicsDevice, Manager.Batch, Globals.TextureBlank);
			}, "Forces all the chunks to generate new tilemaps even if the tiles had no updates.", "draw.prerender.chunks.force");

			Manager.Console.AddFunction(this, "draw.prerender.lights", delegate(ConsoleCommand command, ConsoleFunction function)
			{
				this.drawPrerenderLights = !this.drawPrerenderLights;

				Manager.Console.Write(String.Format("draw.prerender.lights is now {0}", this.drawPrerenderLights), ManagerConsole.COLOR_NORMAL);
			}, "Determines if the game should show prerendered lightmaps or render each light individually each frame.", "draw.prerender.lights");
			Manager.Console.AddFunction(this, "draw.prerender.lights.force", delegate(ConsoleCommand command, ConsoleFunction function)
			{
				foreach (WorldChunk chunk in this.world.chunks)
					chunk.prerenderLightmapNeeded = true;
			}, "Forces all the chunks to generate new lightmaps even if the lights had no updates.", "draw.prerender.lights.force");

			// Client Functions
			Manager.Console.AddFunction(this, "interp", delegate(ConsoleCommand command, ConsoleFunction function)
			{
				if (!command.HasArguments)
				{
					Manager.Console.Write(String.Format("{0}f", Manager.Configuration.clientInterp), ManagerConsole.COLOR_NORMAL);
					return;
				}

				// Parsed with the invariant culture so a dot is the decimal separator in every
				// locale; Single.Parse throws on text that is not a number.
				float result = Single.Parse(command.Arguments, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
				Manager.Configuration.clientInterp = result;

				Manager.Console.Write(String.Format("interp is now {0}f", Manager.Configuration.clientInterp), ManagerConsole.COLOR_NORMAL);
			}, "Changes interpolation value in order to make other players' movement smoother.", "interp [amount]");

			// RCON
			Manager.Console.AddFunction(this, "server", delegate(ConsoleCommand command, ConsoleFunction function)
			{
				// Everything after the command is sent to the server; NetworkGameRcon prints the
				// reply.
				if (!this.Running) return;

				this.network.SendRconMessage(command.Message);
				Manager.Console.Write("Awaiting for server response...", ManagerConsole.COLOR_NORMAL);

			}, "Sends a command to the server.", "server.[command] [arguments]", true);
		}

		#endregion
		#region Weapons

		/// <summary>
		/// Reads an Int16 count and that many weapon records from the current packet. Their
		/// position in weapons is the index that packets and loadouts use everywhere else. Weapon
		/// and grenade effects are built only after the whole list is read.
		/// </summary>
		private void WeaponsInitialize()
		{
			Int16 count = this.network.incoming.ReadInt16();

			for (Int16 i = 0; i < count; i++)
			{
				Weapon weapon = new Weapon();
				weapon.ReadStats(this.network.incoming);

				this.weapons.Add(weapon);
			}

			this.WeaponsCreateEffects();
			this.GrenadesCreateEffects();
		}
		/// <summary>
		/// Builds one impact effect per weapon, keyed "weapon_" plus its id, and both bullets and
		/// fragmentation grenades look it up there.
		/// </summary>
		private void WeaponsCreateEffects()
		{
			foreach (Weapon weapon in this.weapons)
			{
				ParticleEffect effect;

				// Blast weapons get an explosion whose smoke speed variation and flame size grow
				// with bulletDamageMax. All other weapons get a small puff.
				if (weapon.blastFire)
					effect = new ParticleEffect
					{
						new CircleEmitter
						{
							Name = "Smoke Trail",
							BlendMode = EmitterBlendMode.Alpha,
							Budget = 1000,
							Term = 1.5f,
							ReleaseQuantity = 12,
							ReleaseScale = new VariableFloat { Value = 32, Variation = 8 },
							ReleaseSpeed = new VariableFloat { Value = 0, Variation = weapon.bulletDamageMax + 3 },
							ReleaseColour = new VariableFloat3 { Value = new Vector3(0.3f, 0.25f, 0.25f), Variation = Vector3.Zero },
							ReleaseOpacity = new VariableFloat { Value = 1, Variation = 0 },
							ParticleTextureAssetName = "Particles/Cloud002",
							Modifiers = new ModifierCollection
							{
								new OpacityModifier { Initial = 0.35f, Ultimate = 0f },
								new ScaleModifier { InitialScale = 96, UltimateScale = 255 },
								new DampingModifier { DampingCoefficient= 1 },
								new RotationRateModifier { InitialRate = 1, FinalRate = 0 },
								new ColourModifier{ InitialColour = new Vector3(0.1f, 0.05f, 0.03f), UltimateColour = new Vector3(0.3f, 0.3f, 0.3f) }
							},
							Radius = 1,
							Ring = true,
							Radiate = true,
						},
						new CircleEmitter
						{
							Name = "Flames",
							BlendMode = EmitterBlendMode.Additive,
							Budget = 1000,
							Term = 0.2f,
							ReleaseQuantity = 64,
							ReleaseScale = new VariableFloat { Value = weapon.bulletDamageMax + 3, Variation = 64 },
							ReleaseSpeed = new VariableFloat { Value = 16, Variation = 128 },
							ReleaseColour = new VariableFloat3 { Value = new Vector3(1, 0.5f, 0), Variation = new Vector3(0.3f, 0, 0) },
							ReleaseRotation = new VariableFloat { Value = 3.14f, Variation = 3.14f },
							ReleaseOpacity = new VariableFloat { Value = 1, Variation = 0 },
							ParticleTextureAssetName = "Particles/PixelBurst",
							Modifiers = new ModifierCollection
							{
								new OpacityModifier { Initial = 0.8f, Ultimate = 0f },
								new RotationModifier { RotationRate = 2 },
								new ScaleModifier { InitialScale = 64, UltimateScale = 192 },
							},
							Radius = 4,
							Ring = true,
							Radiate = true
						},
						new Emitter
						{
							Name = "Sparks",
							BlendMode = EmitterBlendMode.Additive,
							Budget = 1000,
							Term = (38f / 100f),
							ReleaseQuantity = 32,
							ReleaseScale = new VariableFloat { Value = 5, Variation = 2 },
							ReleaseSpeed = new VariableFloat { Value = 0, Variation = 250 },
							ReleaseColour = new VariableFloat3 { Value = new Vector3(1, 0.8f, 0.7f), Variation = Vector3.Zero },
							ReleaseOpacity = new VariableFloat { Value = 1, Variation = 0 },
							ParticleTextureAssetName = "Particles/PixelBurst",
							Modifiers = new ModifierCollection
							{
								new OpacityModifier { Initial = 1, Ultimate = 0.6f }
							}
						},
						new Emitter
						{
							Name = "Flash",
							BlendMode = EmitterBlendMode.Additive,
							Budget = 1000,
							Term = 0.17f,
							ReleaseQuantity = 1,
							ReleaseScale = new VariableFloat { Value = 255, Variation = 0 },
							ReleaseSpeed = new VariableFloat { Value = 100, Variation = 0 },
							ReleaseOpacity = new VariableFloat { Value = 0.5f, Variation = 0 },
							ReleaseColour = new VariableFloat3 { Value = new Vector3(1, 1, 1), Variation = Vector3.Zero },
							ParticleTextureAssetName = "Particles/Particle005",
							Modifiers = new ModifierCollection
							{
								new OpacityModifier{ Initial = 1f, Ultimate = 0f }
							}
						}
					};
				else
					effect = new ParticleEffect
					{
						new Emitter
						{
							// The puff takes the weapon's light color scaled into 0 to 1, so (255,
							// 128, 0) becomes (1, 0.5, 0). It releases one particle less than
							// bulletSize, but at least one: size 1 gives 1 and size 4 gives 3.
							BlendMode = EmitterBlendMode.Alpha,
							Budget = Consts.WEAPON_PARTICLE_BUDGET,
							Term = Consts.WEAPON_PARTICLE_TERM,
							ReleaseQuantity = Math.Max(weapon.bulletSize - 1, 1),
							ReleaseScale = new VariableFloat { Value = Consts.WEAPON_PARTICLE_SCALE_VALUE, Variation = Consts.WEAPON_PARTICLE_SCALE_VARIATION },
							ReleaseSpeed = new VariableFloat { Value = Consts.WEAPON_PARTICLE_SPEED_VALUE, Variation = Consts.WEAPON_PARTICLE_SPEED_VARIATION },
							ReleaseColour = new VariableFloat3 { Value = new Vector3(weapon.lightColor.R, weapon.lightColor.G, weapon.lightColor.B) / 255 },
							ParticleTextureAssetName = Consts.WEAPON_PARTICLE_TEXTURE,
							Modifiers = new ModifierCollection
							{
								new OpacityFastFadeModifier(),
								new DampingModifier { DampingCoefficient = 10 }
							}
						}
					};

				effect.Initialise();
				effect.LoadContent(Manager.Content);

				// When two weapons share an id, only the first one's effect is registered and both
				// use it.
				if (!this.particleEffects.ContainsKey("weapon_" + weapon.id))
					this.particleEffects.Add("weapon_" + weapon.id, effect);
			}
		}
		/// <summary>
		/// Rebuilds the loadout for the mode and refills grenades from the last spawn count. alive
		/// pushes the new weapon to the HUD, current picks the slot, and recharge also resets the
		/// skill and melee state.
		/// </summary>
		private void WeaponsReset(Boolean alive = false, Byte current = 0, Boolean recharge = true)
		{
			if (this.world.mode == GameMode.GunRace)
			{
				// GunRace uses the single weapon the race assigned, or melee when that index is
				// 255.
				this.currentWeapons = this.player.weaponPrimaryO != 255
					? new Weapon[] { (Weapon)this.weapons[this.player.weaponPrimaryO].Clone() }
					: new Weapon[] { Weapon.Melee };
			}
			else if (this.world.mode == GameMode.Predator && this.player.team == Team.TeamB)
			{
				this.currentWeapons = new Weapon[] { Weapon.Melee }; 
			}
			else
			{
				// Clones keep ammo and timers separate from the shared stats in weapons. The
				// indices come from the player's loadout.
				this.currentWeapons = new Weapon[] { (Weapon)this.weapons[this.player.weaponPrimary].Clone(), (Weapon)this.weapons[this.player.weaponSecondary].Clone() };
			}

			foreach (Weapon weapon in this.currentWeapons)
				weapon.Reset(alive, this.world.mode == GameMode.GunRace);

			// The slot is clamped to the loadout size, so asking for slot 1 with a single weapon
			// gives slot 0.
			this.currentWeaponSlot = (Byte)MathHelper.Clamp(current, 0f, this.currentWeapons.Length - 1);
			this.currentWeapon = this.currentWeapons[this.currentWeaponSlot];
			this.currentGrenadeCount = this.lastGrenadeSpawnCount;

			// If the left button is already held during the reset, firing and melee are blocked
			// until a fresh click, so a respawn cannot fire at once.
			if (Manager.Input.MouseState.LeftButton == ButtonState.Pressed)
			{
				if (this.currentWeapon.gID == 255)
					this.meleeFreeShot = false;

				this.currentWeapon.gCanShoot = false;
			}

			if (alive)
			{
				this.screenHUD.ChangeWeapon(this.currentWeapon.name);
				this.screenHUD.ChangeAmmo(this.currentWeapon.gAmmoCurrent, this.currentWeapon.bulletRounds, this.currentWeapon.gAmmoRemaining, true);
				this.screenHUD.ChangeAmmoColor(true);
			}

			if (recharge)
			{
				this.SkillsReset(alive);

				this.meleeTime = 0f;
				this.meleeLocked = false;
				this.meleeFreeShot = true;
			}
		}
		/// <summary>
		/// Advances the current weapon. When Update reports an event, a finished reload plays the
		/// pickup sound and a burst fires its next shot without the trigger checks. Otherwise,
		/// while reloading, it shows the reload timer. It then refreshes the HUD and crosshair
		/// spread and counts down the melee cooldown.
		/// </summary>
		private void WeaponsUpdate()
		{
			if (this.currentWeapon.Update(Globals.Delta))
			{

				if (this.currentWeapon.gFreshlyReloaded)
					Manager.Sound.PlaySfxCue("Ammo_Pickup", this.player.position);
				else if (this.currentWeapon.gFireBurst)
					this.WeaponsShoot(true);
			}
			else if (this.currentWeapon.gReloading)
				this.screenHUD.ChangeAmmoTimer(this.currentWeapon.gReloadProgress * this.currentWeapon.reloadTime, this.currentWeapon.reloadTime);

			this.screenHUD.ChangeAmmoColor(!this.currentWeapon.gLocked && (this.currentSkill == null || !this.currentSkill.gUsing));
			this.screenHUD.ChangeAmmo(this.currentWeapon.gAmmoCurrent, this.currentWeapon.bulletRounds, this.currentWeapon.gAmmoRemaining, !this.currentWeapon.gReloading);
			this.crosshair.Spread = this.currentWeapon.gSpreadAmount;

			// The cooldown only counts while meleeFreeShot is true, which UpdateInput sets on
			// release. At zero the lock lifts. With a MELEE_WAIT_TIME of 0.5, a swing is followed
			// by 0.5 seconds counted from release.
			if (this.meleeLocked)
			{
				if (this.meleeFreeShot)
				{
					this.meleeTime -= Globals.Delta;

					if (this.meleeTime <= 0)
					{
						this.meleeTime = 0;
						this.meleeLocked = false;
						this.meleeFreeShot = true;
					}
				}
			}
		}
		/// <summary>
		/// A reload that starts dims the HUD ammo until WeaponsUpdate recolors it.
		/// </summary>
		private void WeaponsReload()
		{
			if (this.currentWeapon != null && this.currentWeapon.Reload())
				this.screenHUD.ChangeAmmoColor(false);
		}
		/// <summary>
		/// Single-weapon loadouts cannot switch; with two, the slot flips between 0 and 1.
		/// </summary>
		private void WeaponsSwitch()
		{
			if (this.currentWeapons.Length < 2) return;
			this.currentWeaponSlot = (Byte)(this.currentWeaponSlot == 0 ? 1 : 0);
			this.currentWeapon = this.currentWeapons[this.currentWeaponSlot];

			this.currentWeapon.Switch();
			this.screenHUD.ChangeWeapon(this.currentWeapon.name);
			this.screenHUD.ChangeAmmo(this.currentWeapon.gAmmoCurrent, this.currentWeapon.bulletRounds, this.currentWeapon.gAmmoRemaining, true);
			this.screenHUD.ChangeAmmoColor(false);
		}
		/// <summary>
		/// Refills ammo in place by rebuilding the loadout on the current slot without resetting
		/// the skill or melee cooldown.
		/// </summary>
		private void WeaponsRestock()
		{
			this.WeaponsReset(true, this.currentWeaponSlot, false);

			Manager.Sound.PlaySfxCue("Ammo_Pickup", this.player.position);
		}

		/// <summary>
		/// True when no weapon needs ammo, and also for an empty loadout.
		/// </summary>
		private Boolean WeaponsFull()
		{
			foreach (Weapon weapon in this.currentWeapons)
				if (!weapon.gAmmoFull)
					return false;

			return true;
		}
		/// <summary>
		/// Fires the current weapon. Unless called for a burst, it does nothing while the weapon is
		/// locked, not re-armed, or the active skill forbids shooting. Every bullet fired is added
		/// to bullets with a light and queued to the server.
		/// </summary>
		private void WeaponsShoot(Boolean burst = false)
		{
			if (!burst)
			{
				if (this.currentWeapon.gLocked || !this.currentWeapon.gCanShoot || (this.currentSkill != null && !this.currentSkill.CanShootWeapon))
					return;
			}

			List<Bullet> bullets = this.currentWeapon.Shoot(this.random, this.player.position, this.player.rotation, this.player.different, this.player.speedFactor);

			// A dry fire plays the empty sound and disarms the trigger, so holding the button
			// clicks once until the next click.
			if (bullets.Count == 0)
			{
				Manager.Sound.PlaySfxCue("Ammo_Null", this.player.position);
				this.currentWeapon.gCanShoot = false;
			}
			else
			{
				foreach (Bullet bullet in bullets)
				{
					bullet.texture = Globals.TextureBlank;
					bullet.player = this.network.playerIndex;
					// The owner's player index plus a rising bulletIndex identifies the bullet;
					// BulletsUpdate matches removal packets by that pair.
					bullet.index = this.network.bulletIndex++;
					bullet.light = new Light2D { Texture = this.world.textureLight, Position = bullet.position, Intensity = this.currentWeapon.lightIntensity, Range = this.currentWeapon.lightRange, Color = this.currentWeapon.lightColor };
					this.bullets.Add(bullet);
					this.world.krypton.LightsDynamic.Add(bullet.light);
					this.network.QueueBullet(bullet);
				}

				Manager.Sound.PlaySfxCue(this.currentWeapon.cueFire, this.player.position, true);
			}

			this.screenHUD.ChangeAmmoColor(false);
			this.screenHUD.ChangeAmmo(this.currentWeapon.gAmmoCurrent, this.currentWeapon.bulletRounds, this.currentWeapon.gAmmoRemaining);
		}

		#endregion
		#region Skills

		/// <summary>
		/// Reads an Int16 count and that many skill records; their position in skills is the index
		/// used by loadouts and skill events.
		/// </summary>
		private void SkillsInitialize()
		{
			Int16 count = this.network.incoming.ReadInt16();

			for (Int16 i = 0; i < count; i++)
			{
				Skill skill = new Skill();
				skill.ReadStats(this.network.incoming);

				this.skills.Add(skill);
			}

			this.SkillsCreateEffects();
		}
		/// <summary>
		/// Attaches particle effects to the shield, regen, resupply and invisibility skills and
		/// registers them as "skill_" plus the id plus "_self" or "_others". Other ids get none.
		/// Dictionary.Add throws if two skills share one of these ids.
		/// </summary>
		private void SkillsCreateEffects()
		{
			foreach (Skill skill in this.skills)
				switch (skill.id)
				{
					case "shield":
						skill.gEffectUseSelf = new ParticleEffect
						{
							new Emitter
							{
								BlendMode = EmitterBlendMode.Additive,
								Budget = Consts.SKILL_PARTICLE_BUDGET,
								Term = 1f,
								ReleaseQuantity = 1,
								ReleaseScale = new VariableFloat { Value = 16, Variation = 64 },
								ReleaseSpeed = new VariableFloat { Value = 20, Variation = 30 },
								ReleaseColour = new VariableFloat3 { Value = new Vector3(0, 1, 1), Variation = new Vector3(0, 0.2f, 0.5f) },
								ParticleTextureAssetName = "Particles/PixelBurst",
								Modifiers = new ModifierCollection
								{
									new OpacityInterpolatorModifier { InitialOpacity = 0.5f, MiddleOpacity = 1f, MiddlePosition = 0.5f, FinalOpacity = 0f },
									new DampingModifier { DampingCoefficient = 1 }
								}
							}
						};
						skill.gEffectUseSelf.Initialise();
						skill.gEffectUseSelf.LoadContent(Manager.Content);
						this.particleEffects.Add("skill_" + skill.id + "_self", skill.gEffectUseSelf);
						break;
					case "regen":
						skill.gEffectUseSelf = new ParticleEffect
						{
							new CircleEmitter
							{
								BlendMode = EmitterBlendMode.Additive,
								Budget = Consts.SKILL_PARTICLE_BUDGET,
								Radius = 32,
								Term = 1f,
								ReleaseQuantity = 1,
								ReleaseScale = new VariableFloat { Value = 24, Variation = 48 },
								ReleaseSpeed = new VariableFloat { Value = 20, Variation = 20 },
								ReleaseColour = new VariableFloat3 { Value = new Vector3(1, 0, 0), Variation = new Vector3(0, 0.2f, 0.4f) },
								ParticleTextureAssetName = "Particles/PixelBurst",
								Modifiers = new ModifierCollection
								{
									new OpacityFastFadeModifier()
								}
							}
						};
						skill.gEffectUseSelf.Initialise();
						skill.gEffectUseSelf.LoadContent(Manager.Content);
						this.particleEffects.Add("skill_" + skill.id + "_self", skill.gEffectUseSelf);

						skill.gEffectUseOthers = new ParticleEffect
						{
							new CircleEmitter
							{
								BlendMode = EmitterBlendMode.Additive,
								Budget = Consts.SKILL_PARTICLE_BUDGET,
								Radius = 8,
								Term = 1f,
								ReleaseQuantity = 1,
								ReleaseScale = new VariableFloat { Value = 32, Variation = 16 },
								ReleaseSpeed = new VariableFloat { Value = 0, Variation = 16 },
								ReleaseColour = new VariableFloat3 { Value = new Vector3(1, 0, 0) },
								ParticleTextureAssetName = "Particles/PixelBurst",
								Modifiers = new ModifierCollection
								{
									new OpacityFastFadeModifier(),
									new TrajectoryRotationModifier { RotationOffset = 45 }
								}
							}
						};
						skill.gEffectUseOthers.Initialise();
						skill.gEffectUseOthers.LoadContent(Manager.Content);
						this.particleEffects.Add("skill_" + skill.id + "_others", skill.gEffectUseOthers);
						break;
					case "resupply":
						skill.gEffectUseSelf = new ParticleEffect
						{
							new CircleEmitter
							{
								BlendMode = EmitterBlendMode.Additive,
								Budget = Consts.SKILL_PARTICLE_BUDGET,
								Radius = 32,
								Term = 1f,
								ReleaseQuantity = 1,
								ReleaseScale = new VariableFloat { Value = 24, Variation = 48 },
								ReleaseSpeed = new VariableFloat { Value = 20, Variation = 20 },
								ReleaseColour = new VariableFloat3 { Value = new Vector3(0, 0.1f, 1), Variation = new Vector3(0, 0.4f, 0.2f) },
								ParticleTextureAssetName = "Particles/PixelBurst",
								Modifiers = new ModifierCollection
								{
									new OpacityFastFadeModifier()
								}
							}
						};
						skill.gEffectUseSelf.Initialise();
						skill.gEffectUseSelf.LoadContent(Manager.Content);
						this.particleEffects.Add("skill_" + skill.id + "_self", skill.gEffectUseSelf);

						skill.gEffectUseOthers = new ParticleEffect
						{
							new CircleEmitter
							{
								BlendMode = EmitterBlendMode.Additive,
								Budget = Consts.SKILL_PARTICLE_BUDGET,
								Radius = 8,
								Term = 1f,
								ReleaseQuantity = 1,
								ReleaseScale = new VariableFloat { Value = 32, Variation = 16 },
								ReleaseSpeed = new VariableFloat { Value = 0, Variation = 16 },
								ReleaseColour = new VariableFloat3 { Value = new Vector3(0, 0, 1) },
								ParticleTextureAssetName = "Particles/PixelBurst",
								Modifiers = new ModifierCollection
								{
									new OpacityFastFadeModifier(),
									new TrajectoryRotationModifier { RotationOffset = 45 }
								}
							}
						};
						skill.gEffectUseOthers.Initialise();
						skill.gEffectUseOthers.LoadContent(Manager.Content);
						this.particleEffects.Add("skill_" + skill.id + "_others", skill.gEffectUseOthers);
						break;
					case "invisibility":
						skill.gEffectUseSelf = new ParticleEffect
						{
							new Emitter
							{
								BlendMode = EmitterBlendMode.Additive,
								Budget = Consts.SKILL_PARTICLE_BUDGET,
								Term = 0.5f,
								MinimumTriggerPeriod = 0.295f,
								ReleaseQuantity = 10,
								ReleaseScale = new VariableFloat { Value = 16, Variation = 32 },
								ReleaseSpeed = new VariableFloat { Value = 10, Variation = 10 },
								ReleaseColour = new VariableFloat3 { Value = new Vector3(0.5f, 0, 1) },
								ParticleTextureAssetName = "Particles/PixelBurst",
								Modifiers = new ModifierCollection
								{
									new OpacityInterpolatorModifier { InitialOpacity = 0.25f, MiddleOpacity = 0.5f, FinalOpacity = 0f}
								}
							}
						};
						skill.gEffectUseSelf.Initialise();
						skill.gEffectUseSelf.LoadContent(Manager.Content);
						this.particleEffects.Add("skill_" + skill.id + "_self", skill.gEffectUseSelf);
						break;
				}
		}
		/// <summary>
		/// Clones the player's skill for a new life; GunRace and Predator TeamB use skillO instead
		/// of skill. With no skills loaded the HUD skill name is cleared and currentSkill stays
		/// unchanged.
		/// </summary>
		private void SkillsReset(Boolean alive = false)
		{
			if (this.skills.Count > 0)
			{
				Byte index = this.world.mode == GameMode.GunRace || (this.world.mode == GameMode.Predator && this.player.team == Team.TeamB) ? this.player.skillO : this.player.skill;
				this.currentSkill = (Skill)this.skills[index].Clone();
				this.currentSkill.Reset();

				if (alive)
					this.screenHUD.ChangeSkill(this.currentSkill.name);
			}
			else
				this.screenHUD.ChangeSkill("");
		}
		/// <summary>
		/// Advances the skill, updates its HUD display and copies gUsing into player.usingSkill;
		/// with no skill the player is marked as not using one.
		/// </summary>
		private void SkillsUpdate()
		{
			if (this.currentSkill != null)
			{
				this.currentSkill.Update(Globals.Delta);
				this.screenHUD.ChangeSkillDisplay(true);
				// The skill is shown as unavailable while locked or while the player carries a
				// flag.
				this.screenHUD.ChangeSkillColor(!this.currentSkill.gLocked && (this.player.flag == null), this.player.usingSkill);
				this.screenHUD.ChangeSkillTimer(this.currentSkill.gTime, this.currentSkill.usageTimeLimit);

				if (this.currentSkill.gUsing)
				{
					if (!this.player.usingSkill)
					{
						this.player.usingSkill = true;
					}
				}
				else if (this.player.usingSkill)
				{
					this.player.usingSkill = false;
				}
			}
			else
			{
				this.player.usingSkill = false;
				this.screenHUD.ChangeSkillDisplay(false);
			}
		}
		/// <summary>
		/// Starts the skill unless it is missing or locked. A flag carrier is forced to stop
		/// instead. Once usageFull is true the skill also locks.
		/// </summary>
		private void SkillsShoot()
		{
			if (this.currentSkill == null) return;
			if (this.currentSkill.gLocked) return;

			if (this.player.flag != null)
			{
				this.SkillsStop();
				return;
			}

			this.currentSkill.gUsing = true;
			this.currentSkill.gLocked = this.currentSkill.usageFull;

			if (this.currentSkill.gUsing != this.player.usingSkill)
			{
				this.player.usingSkill = true;
			}
		}
		/// <summary>
		/// Releases the skill unless it is missing, locked or idle. gUsing stays set while
		/// usageFull is true, so releasing the key only stops the skill when usageFull is false.
		/// </summary>
		private void SkillsStop()
		{
			if (this.currentSkill == null) return;
			if (this.currentSkill.gLocked) return;
			if (!this.currentSkill.gUsing) return;

			this.currentSkill.gUsing = this.currentSkill.usageFull;

			if (this.currentSkill.gUsing != this.player.usingSkill)
			{
				this.player.usingSkill = false;
			}
		}

		#endregion
		#region Melee

		/// <summary>
		/// Sends one melee attack and starts the cooldown; the server reports hit or miss back in
		/// the world packet.
		/// </summary>
		private void MeleeShoot()
		{
			if (this.meleeLocked || !this.meleeFreeShot) return;

			this.network.QueueMelee();

			this.meleeTime = Consts.MELEE_WAIT_TIME;
			this.meleeLocked = true;
			this.meleeFreeShot = false;
		}

		#endregion
		#region Grenades

		/// <summary>
		/// Builds the flashbang burst and the 30-second smoke cloud and registers both;
		/// GrenadesUpdate triggers them directly when grenades detonate.
		/// </summary>
		private void GrenadesCreateEffects()
		{
			this.grenadeFlashEffect = new ParticleEffect
			{
				new Emitter
				{
					BlendMode = EmitterBlendMode.Alpha,
					Budget = 500,
					Term = 0.18f,
					ReleaseQuantity = 10,
					ReleaseScale = new VariableFloat { Value = 24, Variation = 32 },
					ReleaseSpeed = new VariableFloat { Value = 100, Variation = 300 },
					ReleaseColour = new VariableFloat3 { Value = Vector3.One },
					ParticleTextureAssetName = "Particles/PixelBurst",
					Modifiers = new ModifierCollection
					{
						new OpacityFastFadeModifier(),
						new DampingModifier { DampingCoefficient = 3},
					}
				},
				new Emitter
				{
					Name = "Flash",
					BlendMode = EmitterBlendMode.Additive,
					Budget = 32,
					Term = 0.17f,
					ReleaseQuantity = 1,
					ReleaseScale = new VariableFloat { Value = 274, Variation = 0 },
					ReleaseSpeed = new VariableFloat { Value = 100, Variation = 0 },
					ReleaseOpacity = new VariableFloat { Value = 0.7f, Variation = 0 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(1, 1, 1), Variation = Vector3.Zero },
					ParticleTextureAssetName = "Particles/Particle005",
					Modifiers = new ModifierCollection
					{
						new OpacityModifier{ Initial = 1f, Ultimate = 0f }
					}
				}
			};
			this.grenadeFlashEffect.Initialise();
			this.grenadeFlashEffect.LoadContent(Manager.Content);
			this.particleEffects.Add("grenade_flash_effect", this.grenadeFlashEffect);

			this.grenadeSmokeEffect = new ParticleEffect
			{
				new Emitter
				{
					Name = "Top Smoke",
					BlendMode = EmitterBlendMode.Alpha,
					Budget = 32,
					Term = 30f,
					ReleaseQuantity = 2,
					ReleaseScale = new VariableFloat { Value = 192, Variation = 0 },
					ReleaseSpeed = new VariableFloat { Value = 0, Variation = 0 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(0.4f, 0.4f, 0.4f), Variation = Vector3.Zero },
					ReleaseOpacity = new VariableFloat { Value = 1f, Variation = 0 },
					ReleaseRotation = new VariableFloat { Value = 0, Variation = 3.14f },
					ParticleTextureAssetName ="Particles/Cloud001",
					Modifiers = new ModifierCollection
					{
						new OpacityInterpolatorModifier { InitialOpacity = 0f, MiddleOpacity = 1f, MiddlePosition = 0.3f / 10, FinalOpacity = 0f },
						new RotationRateModifier { InitialRate = 0.5f / 10, FinalRate = 0 },
						new ScaleModifier { InitialScale = 192, UltimateScale = 192 + 128 },
					}
				},
				new Emitter
				{
					Name = "Background Smoke",
					BlendMode = EmitterBlendMode.Alpha,
					Budget = 32,
					Term = 30f,
					ReleaseQuantity = 2,
					ReleaseScale = new VariableFloat { Value = 192, Variation = 0 },
					ReleaseSpeed = new VariableFloat { Value = 0, Variation = 0 },
					ReleaseColour = new VariableFloat3 { Value = new Vector3(0.33f, 0.33f, 0.33f), Variation = Vector3.Zero },
					ReleaseOpacity = new VariableFloat { Value = 1f, Variation = 0 },
					ReleaseRotation = new VariableFloat { Value = 0, Variation = 3.14f },
					ParticleTextureAssetName ="Particles/Cloud002",
					Modifiers = new ModifierCollection
					{
						new OpacityInterpolatorModifier { InitialOpacity = 0.5f, MiddleOpacity = 1f, MiddlePosition = 2f / 10, FinalOpacity = 0f },
						new RotationRateModifier { InitialRate = -0.5f / 10, FinalRate = 0 },
						new ScaleModifier { InitialScale = 192, UltimateScale = 192 + 160 },
					}
				}
			};
			this.grenadeSmokeEffect.Initialise();
			this.grenadeSmokeEffect.LoadContent(Manager.Content);
			this.particleEffects.Add("grenade_smoke_effect", this.grenadeSmokeEffect);
		}

		/// <summary>
		/// Only spends a grenade and queues the request; the grenade appears when the server echoes
		/// it in a world packet.
		/// </summary>
		private void GrenadesShoot()
		{
			if (this.currentGrenadeCount <= 0)
				return;

			this.currentGrenadeCount--;
			this.network.QueueGrenade();
		}
		/// <summary>
		/// Steps every grenade in 2 or 4 substeps, bouncing off walls and slowing in sections, and
		/// blinks its light. Grenades whose fuse has run out are detonated after the loop: local
		/// ones are reported to the server, and effects, shake and sound play by type.
		/// </summary>
		private void GrenadesUpdate()
		{
			if (this.player.active)
				this.screenHUD.ChangeGrenade(this.currentGrenadeCount.ToString());

			if (this.grenades.Count <= 0)
				return;

			HashSet<Grenade> removal = new HashSet<Grenade>();
			// Longer frames get more substeps: with a 0.02 second frame and a factor of 2, each
			// substep takes 0.01 seconds off the fuse and the flash timers.
			Byte factor = Globals.Delta > Consts.GAME_STEP ? (Byte)4 : (Byte)2;

			foreach (Grenade grenade in this.grenades)
			{
				Weapon data = this.weapons[grenade.type];

				for (byte i = 0; i < factor; i++)
				{
					// Stops if it's off
					if (grenade.timeElapsedExplode <= 0)
					{
						removal.Add(grenade);
						break;
					}

					// Calculates the timers
					grenade.timeElapsedExplode -= (Globals.Delta / factor);
					grenade.timeElapsedFlash -= (Globals.Delta / factor);

					// Moves the particle if not stopped
					if (grenade.timeElapsedMovement > 0)
					{
						grenade.chunks = this.world.ReturnChunks(grenade.rectF);

						// Affected Velocity by slow-grounds
						Vector2 affectedVelocity = Globals.ReturnFixed(grenade.velocity);

						// Check the current slow grounds of the chunks
						HashSet<EntitySection> sections = this.world.ReturnChunkSections(grenade.chunks);
						foreach (EntitySection section in sections)
							if (grenade.rectF.Intersects(section.Rectangle) && section.BulletSpeedModifier != 1f)
								affectedVelocity *= section.BulletSpeedModifier;

						if (grenade.CheckCollision(this.world.ReturnRectWalls(grenade.chunks), affectedVelocity))
						{
							// A bounce takes an extra Delta times spreadBase off the movement
							// time, which also lowers the speed fraction, and the velocity is
							// recomputed after CheckCollision.
							grenade.timeElapsedMovement -= (Globals.Delta * data.spreadBase);

							Manager.Sound.PlaySfxCue(data.cueImpact, grenade.position, true);

							// Recalculate new bullet velocity
							affectedVelocity = Globals.ReturnFixed(grenade.velocity);
							foreach (EntitySection section in sections)
								if (grenade.rectF.Intersects(section.Rectangle) && section.BulletSpeedModifier != 1f)
									affectedVelocity *= section.BulletSpeedModifier;
						}
							
						grenade.timeElapsedMovement -= (Globals.Delta / factor);

						// Grenades advance against their velocity, scaled by the share of movement
						// time left. At half the limit each substep moves half of the per-substep
						// velocity, and it reaches zero when the time runs out.
						grenade.position += (-affectedVelocity / factor) * (grenade.timeElapsedMovement / grenade.timeLimitMovement);
						grenade.light.Position = grenade.position;
					}

					// Animates the light...
					if (grenade.timeElapsedFlash <= 0)
					{
						grenade.timeElapsedFlash = 0.1f;
						grenade.light.IsOn = !grenade.light.IsOn;
					}
				}
			}

			if (removal.Count > 0)
			{
				// Detonation happens outside the grenade loop because the set cannot change while
				// it is being iterated.
				foreach (Grenade remove in removal)
				{
					Weapon data = this.weapons[remove.type];

					if (remove.local) this.network.QueueGrenadeHit(remove);

					if (remove.render)
					{
						// Pretty color!!!
						switch (data.gren)
						{
							case GrenadeType.Fragmentation:
								this.particleEffects["weapon_" + this.weapons[remove.type].id].Trigger(remove.position);
								this.camera.Shake(0.30f, 5f, Vector2.Distance(remove.position, this.camera.Position), 600f);

								break;
							case GrenadeType.Flashbang:
								this.grenadeFlashEffect.Trigger(remove.position);
								this.camera.Shake(0.20f, 4f, Vector2.Distance(remove.position, this.camera.Position), 600f);

								Light2D flashBang = new Light2D { Texture = this.world.textureLight, Position = remove.position, Intensity = 1f, Range = data.bulletBlastRadius, Color = Color.White};
								// Adds a white light with a 0.5-second lifetime through poemStack.
								// Its brightness falls with the square of progress: 255 times (1 -
								// t squared), so t = 0.5 gives 191. The light is removed when the
								// poem stops.
								this.poemStack.Add(new Poem(true, 0.5f, false) { OnStarted = (Poem p) => { this.world.krypton.LightsDynamic.Add(flashBang); }, OnStopped = (Poem p) => { this.world.krypton.LightsDynamic.Remove(flashBang); }, OnUpdated = (Poem p) =>
								{
									float val = p.TimeProgress * p.TimeProgress; 
									Color color = flashBang.Color;
									color.R = color.G = color.B = (Byte)(255f - 255f * val);
									flashBang.Color = color;
								}}, true);
								break;
							case GrenadeType.Smoke:
								this.grenadeSmokeEffect.Trigger(remove.position);
								break;
						}
					}

					// Sound
					if (remove.sound)
						Manager.Sound.PlaySfxCue(this.weapons[remove.type].cueFire, remove.position, true);
					
					this.world.krypton.LightsDynamic.Remove(remove.light);
					this.grenades.Remove(remove);
				}
			}
		}

		#endregion
		#region Bullets

		/// <summary>
		/// Moves every bullet in substeps. It first applies server removal packets, then scales
		/// speed by the sections the bullet overlaps, then steps and tests for collisions. Removed
		/// bullets get their impact effect, shake and sound, lose their light, and leave bullets
		/// after the loop.
		/// </summary>
		private void BulletsUpdate()
		{
			if (this.bullets.Count <= 0) return;

			HashSet<Bullet> removal = new HashSet<Bullet>();
			// Longer frames use more substeps so fast bullets do not skip over thin walls.
			Byte factor = Globals.Delta > Consts.GAME_STEP ? Consts.BULLET_PHYSICS_REPEAT_AMOUNT : Consts.BULLET_PHYSICS_REPEAT_AMOUNT_MIN;

			foreach (Bullet bullet in this.bullets)
			{
				Boolean remove = false;
				Weapon data = this.weapons[bullet.weapon];

				// Affected Velocity by slow-grounds
				Vector2 affectedVelocity = (Globals.ReturnFixed(bullet.velocity) / factor);

				//If the network has received a removal packet from what we received, we'll try to force
				//the bullet to collide
				if (this.bulletRemovalQueue.Count > 0)
					foreach (BulletRemoval removalPacket in this.bulletRemovalQueue)
						if (removalPacket.player == bullet.player && removalPacket.index == bullet.index)
						{
							// A server-confirmed hit moves the bullet to the impact point.
							// BulletsCollide then returns true without moving it, so it is removed
							// on this frame.
							bullet.remove = true;
							bullet.position = removalPacket.position;

							remove = this.BulletsCollide(bullet, Vector2.Zero);
							break;
						}

				if (!remove)
				{
					// An inflated rectangle catches walls and players just beside the bullet.
					bullet.chunks = this.world.ReturnChunks(bullet.rectF.Inflate(4, 4));

					// Check the current slow grounds of the chunks
					HashSet<EntitySection> sectionMods = this.world.ReturnChunkSections(bullet.chunks);
					// Section modifiers multiply: two overlapping sections at 0.5 leave a quarter
					// of the speed.
					foreach (EntitySection section in sectionMods)
						if (bullet.rectF.Intersects(section.Rectangle) && section.BulletSpeedModifier != 1f)
							affectedVelocity *= section.BulletSpeedModifier;

					for (byte i = 0; i < factor; i++)
					{
						// Apply first movement anyways...
						if (!bullet.check)
							if (this.BulletsCollide(bullet, affectedVelocity))
							{
								// Only before the first successful check does the bullet test its
								// spawn position. On a hit there it is pushed back by its
								// velocity, which BulletsCollide replaced with the substep
								// velocity for walls and players.
								bullet.position -= bullet.velocity;
								remove = true;
								break;
							}

						// Stepping bullet
						bullet.position -= affectedVelocity;
						// The light follows every substep so the lightmap matches where the bullet
						// is drawn.
						bullet.light.Position = bullet.position;

						if (this.BulletsCollide(bullet, affectedVelocity))
						{
							remove = true;
							break;
						}
					}

					if (remove)
						removal.Add(bullet);
				}
			}

			if (removal.Count > 0)
			{
				foreach (Bullet remove in removal)
				{
					if (remove.render)
					{
						// Pretty color !!!
						this.particleEffects["weapon_" + this.weapons[remove.weapon].id].Trigger(remove.position + remove.velocity);

						// If blast fire, SHAKE THE LENS
						if (this.weapons[remove.weapon].blastFire)
							this.camera.Shake(0.30f, 5f, Vector2.Distance(remove.position, this.camera.Position), 600f);
					}

					// Sound
					if (remove.sound)
					{
						String cueImpact = this.weapons[remove.weapon].cueImpact;

						if (cueImpact != "")
							Manager.Sound.PlaySfxCue(cueImpact, remove.position, true);
					}

					// Bullet removal
					this.world.krypton.LightsDynamic.Remove(remove.light);
					this.bullets.Remove(remove);
				}
			}

			// Removal packets only apply during the frame after they arrive.
			if (this.bulletRemovalQueue.Count > 0)
				this.bulletRemovalQueue.Clear();
		}
		/// <summary>
		/// Tests one bullet position and returns true when it must be removed. Bullets outside the
		/// square world vanish silently. Light and rendering follow camera visibility. Flagged
		/// bullets stop there. Walls, remote players and finally the local player are then tested.
		/// </summary>
		private Boolean BulletsCollide(Bullet bullet, Vector2 affectedVelocity)
		{
			if (bullet.position.X < 0 || bullet.position.Y < 0 || bullet.position.X > this.world.size || bullet.position.Y > this.world.size)
			{
				bullet.remove = true;
				bullet.render = false;
				bullet.sound = false;
				return true;
			}

			// Check if we need light
			Boolean visible = bullet.light.Bounds.Intersects(this.camera.Bounds);
			// The light is lit only while the bullet is on screen and not already flagged.
			bullet.light.IsOn = visible && !bullet.remove;
			bullet.render = visible;

			if (bullet.remove) return true;

			// Update bullet chunks
			bullet.chunks = this.world.ReturnChunks(bullet.rectF.Inflate(4, 4));

			// ** INTERNAL COLLISION TASK **
			// Check walls...
			foreach (var rect in this.world.ReturnRectWalls(bullet.chunks))
				if (bullet.rectF.Intersects(rect))
				{
					bullet.velocity = affectedVelocity;

					// Only local blast weapons report wall hits, so the server can resolve the
					// explosion; plain bullets that hit a wall stay local.
					if (this.weapons[bullet.weapon].blastFire && bullet.local)
						this.network.QueueBulletHit(bullet);

					return true;
				}

			// Check players by chunks
			foreach (byte index in this.world.ReturnChunkPlayers(bullet.chunks))
			{
				// Indices come from the chunk map built from network.players in Update, so each
				// one is present there.
				Player player = this.network.players[index];

				if (index != bullet.player && player.active)
				{
					if (bullet.rectF.Intersects(player.rectF))
					{
						bullet.velocity = affectedVelocity;

						if (bullet.local) this.network.QueueBulletHit(bullet);

						return true;
					}
					else if (bullet.local && bullet.rectF.Intersects(player.rectInflated10))
						if (this.world.mode != GameMode.Predator || player.team != Team.TeamB)
							player.ActivateOverlay(true);
				}
			}

			// Check local player last
			if (this.player.active && !bullet.local)
				if (bullet.rectF.Intersects(this.player.rectF))
				{
					// A remote bullet stops on the local player without a report; the server sends
					// its own hit.
					bullet.velocity = affectedVelocity;
					return true;
				}

			// Marks the bullet as checked, so later substeps skip the test before the move.
			bullet.check = true;
			return false;
		}

		/// <summary>
		/// Collects the bullets owned by one player index.
		/// </summary>
		private List<Bullet> BulletsReturn(Player player)
		{
			List<Bullet> lst = new List<Bullet>();

			foreach (Bullet bullet in this.bullets)
				if (bullet.player == player.index)
					lst.Add(bullet);

			return lst;
		}

		#endregion
		#region Network - World

		/// <summary>
		/// Reads one world packet in the server's order: tick and timers, six event counts and
		/// their events, then six entity counts and their entities. The counts of the second group
		/// are read only after all events of the first group, so the reading order must stay as it
		/// is.
		/// </summary>
		private void NetworkGameWorld()
		{
			if (!this.Running) return;

			this.screenDiag.UpdateWorldGraph(this.network.incoming.LengthBytes);

			UInt32 tick = this.network.incoming.ReadUInt32();
			this.network.matchTimeElapsed = this.network.incoming.ReadFloat();
			this.network.roundTimeElapsed = this.network.incoming.ReadFloat();

			Byte playerCount = this.network.incoming.ReadByte();
			Byte bulletCount = this.network.incoming.ReadByte();
			Byte skillCount = this.network.incoming.ReadByte();
			Byte hitsCount = this.network.incoming.ReadByte();
			Byte meleesCount = this.network.incoming.ReadByte();
			Byte grenadesCount = this.network.incoming.ReadByte();

			if (playerCount > 0) this.NetworkGameWorldPlayers(playerCount);
			if (bulletCount > 0) this.NetworkGameWorldBullets(bulletCount);
			if (skillCount > 0) this.NetworkGameWorldSkills(skillCount, tick);
			if (hitsCount > 0) this.NetworkGameWorldHits(hitsCount);
			if (meleesCount > 0) this.NetworkGameWorldMelees(meleesCount);
			if (grenadesCount > 0) this.NetworkGameWorldGrenades(grenadesCount);

			Byte lightCount = this.network.incoming.ReadByte();
			Byte stationCount = this.network.incoming.ReadByte();
			Byte sectionCount = this.network.incoming.ReadByte();
			Byte captureCount = this.network.incoming.ReadByte();
			Byte reactorCount = this.network.incoming.ReadByte();
			Byte flagCount = this.network.incoming.ReadByte();

			if (lightCount > 0) this.NetworkGameWorldLights(lightCount);
			if (stationCount > 0) this.NetworkGameWorldStations(stationCount);
			if (sectionCount > 0) this.NetworkGameWorldSections(sectionCount);
			if (captureCount > 0) this.NetworkGameWorldCaptures(captureCount);
			if (reactorCount > 0) this.NetworkGameWorldReactors(reactorCount);
			if (flagCount > 0) this.NetworkGameWorldFlags(flagCount);

			// Health arrives in the player events, so the HUD is refreshed after all of them are
			// applied.
			this.screenHUD.ChangeHealth((Int32)this.player.health, (Int32)this.player.healthMax);
		}
		/// <summary>
		/// Applies player snapshots. The local player takes its life state, health, speed and flash
		/// from the server but keeps its own position and only stores posnetwork. Remote players
		/// take everything, and interpolation in Update moves them toward posnetwork.
		/// </summary>
		private void NetworkGameWorldPlayers(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldPlayer evt = EventWorldPlayer.Read(this.network.incoming);

				if (evt.index == this.network.playerIndex)
				{
					// A pending spawn request keeps the local player inactive even if the server
					// still reports it alive.
					this.player.active = evt.active && !this.network.spawnRequestSent;
					this.player.render = evt.render;
					this.player.health = evt.health;
					this.player.speedFactor = evt.speedFactor;
					this.player.posnetwork = evt.position;
					// Flash is sent as a percentage: 50 gives a half-opaque white screen.
					this.drawFlash.Opacity = evt.flash / 100f;
				}
				else if (this.network.players.ContainsKey(evt.index))
				{
					var networkPlayer = this.network.players[evt.index];

					networkPlayer.active = evt.active;
					networkPlayer.render = evt.render;
					networkPlayer.health = evt.health;
					networkPlayer.usingSkill = evt.skill;
					networkPlayer.speedFactor = evt.speedFactor;
					networkPlayer.sprinting = evt.sprinting;
					networkPlayer.posnetwork = evt.position;
					networkPlayer.flashlight.IsOn = evt.flashlight;
					networkPlayer.rotation = MathHelper.ToRadians(evt.degrees);

					if (evt.flashlight)
						networkPlayer.UpdateFlashlight();
				}
			}
		}
		/// <summary>
		/// Creates remote players' bullets. Own bullets were already created in WeaponsShoot, and
		/// bullets from unknown players are skipped. Each shooter's fire sound plays once per
		/// packet, however many pellets arrive.
		/// </summary>
		private void NetworkGameWorldBullets(Byte count)
		{
			List<Byte> players = new List<Byte>();
			for (int i = 0; i < count; i++)
			{
				EventWorldBullet evt = EventWorldBullet.Read(this.network.incoming);

				if (this.network.playerIndex != evt.player && this.network.players.ContainsKey(evt.player))
				{
					Weapon weapon = this.weapons[evt.weapon];

					Light2D light = new Light2D { Texture = this.world.textureLight, Position = evt.position, Intensity = weapon.lightIntensity, Range = weapon.lightRange, Color = weapon.lightColor };
					Bullet bullet = new Bullet(evt.player, evt.index, evt.position, MathHelper.ToRadians(evt.degrees), weapon.bulletSpeed, weapon.bulletSize) { texture = Globals.TextureBlank, weapon = evt.weapon, light = light, color = weapon.lightColor };
					this.bullets.Add(bullet);
					this.world.krypton.LightsDynamic.Add(light);

					if (!players.Contains(evt.player))
					{
						players.Add(evt.player);
						Manager.Sound.PlaySfxCue(weapon.cueFire, bullet.position, true);
					}
				}
			}
		}
		/// <summary>
		/// Plays skill effects and applies their local results. Events with an unknown skill index
		/// or an unknown hitter or victim are skipped. The self effect plays once per hitter per
		/// packet, and the others effect plays on every victim.
		/// </summary>
		private void NetworkGameWorldSkills(Byte count, UInt32 tick)
		{
			List<Byte> hitters = new List<Byte>();
			for (int i = 0; i < count; i++)
			{
				EventWorldSkill evt = EventWorldSkill.Read(this.network.incoming);

				if (evt.skill < this.skills.Count)
				{
					Skill skill = this.skills[evt.skill];

					Player hitter;
					if (this.network.players.ContainsKey(evt.hitter))
						hitter = this.network.players[evt.hitter];
					else if (evt.hitter == this.network.playerIndex)
						hitter = this.player;
					else
						continue;

					Player victim;
					if (this.network.players.ContainsKey(evt.victim))
						victim = this.network.players[evt.victim];
					else if (evt.victim == this.network.playerIndex)
						victim = this.player;
					else
						continue;

					if (skill.gEffectUseSelf != null && !hitters.Contains(evt.hitter))
					{
						skill.gEffectUseSelf.Trigger(hitter.position);
						hitters.Add(evt.hitter);
					}
					if (skill.gEffectUseOthers != null)
					{
						skill.gEffectUseOthers.Trigger(victim.position);
					}

					// Only the local victim gets a result: one round of resupply when the factor
					// reaches 1, and its overlay hidden for invisibility.
					if (victim == this.player)
					{
						// Next update for Supplying and Invisibility
						if (skill.playerSupplying && evt.factor >= 1f)
							this.currentWeapon.Resupply(1);

						if (skill.playerInvisible)
							this.player.ActivateOverlay(false);
					}
				}
			}
		}
		/// <summary>
		/// Shows hit feedback. Blood appears at the exit point for every hit. The local hitter gets
		/// a hit marker and a damage number, in orange-red for teammates. The local victim gets a
		/// hit sound and an orange-red number. Remote shots that the server says are spent are
		/// queued for removal.
		/// </summary>
		private void NetworkGameWorldHits(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldHit evt = EventWorldHit.Read(this.network.incoming);

				Color colorText = Color.Yellow;

				// Update common effects
				this.bloodSpatterEffect.Trigger(evt.exit);

				// Local player is the hitter
				if (evt.hitter == this.network.playerIndex && evt.hitter != evt.victim)
				{
					if (this.network.players.ContainsKey(evt.victim))
					{
						Player victim = this.network.players[evt.victim];

						if (evt.overlay)
							victim.ActivateOverlay(false);

						if (this.SameTeam(victim, this.player))
							colorText = Color.OrangeRed;
					}

					this.crosshair.Hit();
					Manager.Sound.PlaySfxCue("Hitmark", this.player.position);
					this.floatingScores.Add(CreateScore(evt.exit, "-" + evt.damage, Consts.FSCORE_LIFESPAN_DAMAGE, colorText * 0.8f));
				}
				// Local player is the victim
				else if (evt.victim == this.network.playerIndex)
				{
					if (evt.overlay)
						if (evt.hitter != evt.victim && this.network.players.ContainsKey(evt.hitter))
							this.network.players[evt.hitter].ActivateOverlay(false);

					Manager.Sound.PlaySfxCue("Player_Hit", this.player.position);
					this.floatingScores.Add(CreateScore(evt.exit, "-" + evt.damage, Consts.FSCORE_LIFESPAN_DAMAGE, Color.OrangeRed * 0.8f));
				}

				// Local bullets are left out because WeaponsShoot-owned bullets collide locally.
				if (evt.remove)
					if (this.network.playerIndex != evt.hitter && this.network.players.ContainsKey(evt.hitter))
						this.bulletRemovalQueue.Add(new BulletRemoval { player = evt.hitter, index = evt.bullet, position = evt.impact });
			}
		}
		/// <summary>
		/// Melee events only carry a sound choice at a position.
		/// </summary>
		private void NetworkGameWorldMelees(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldMelee evt = EventWorldMelee.Read(this.network.incoming);

				if (evt.hit)
					Manager.Sound.PlaySfxCue("Melee_Hit", evt.position, true);
				else
					Manager.Sound.PlaySfxCue("Melee_Miss", evt.position, true);
			}
		}
		/// <summary>
		/// Creates every grenade from the server, the local player's too. local decides which
		/// client reports the detonation in GrenadesUpdate. The grenade entry in weapons supplies
		/// speed, fuse (reloadTime), movement time (spreadTime), size and light.
		/// </summary>
		private void NetworkGameWorldGrenades(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldGrenade evt = EventWorldGrenade.Read(this.network.incoming);

				Weapon weapon = this.weapons[evt.grenade];

				Grenade grenade = new Grenade(evt.player, evt.exit, MathHelper.ToRadians(evt.degrees), weapon.bulletSpeed, weapon.reloadTime, weapon.spreadTime, weapon.bulletSize) { local = evt.player == this.network.playerIndex, type = evt.grenade };
				grenade.texture = Globals.TextureBlank;
				grenade.color = weapon.lightColor;
				grenade.light = new Light2D { Texture = this.world.textureLight, Position = evt.exit, Intensity = weapon.lightIntensity, Range = weapon.lightRange, Color = weapon.lightColor };

				this.grenades.Add(grenade);
				this.world.krypton.LightsDynamic.Add(grenade.light);
			}
		}

		/// <summary>
		/// Applies light entity changes and marks their chunks for a lightmap rebuild only when the
		/// change is visible. Angle or field of view changes count only while the light is on;
		/// turning it on or off always counts.
		/// </summary>
		private void NetworkGameWorldLights(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldLight evt = EventWorldLight.Read(this.network.incoming);

				EntityLight light = this.world.entityLights[evt.index];

				Boolean update = false;
				if (evt.degrees != light.Angle)
				{
					light.Angle = evt.degrees;

					if (light.Enabled)
						update = true;
				}
				if (evt.fov != light.FOV)
				{
					light.FOV = evt.fov;

					if (light.Enabled)
						update = true;
				}
				if (evt.enabled != light.Enabled)
				{
					light.Enabled = evt.enabled;
					update = true;
				}

				if (update)
				{
					foreach (WorldChunk chunk in light.chunks)
						chunk.prerenderLightmapNeeded = true;
				}
			}
		}
		/// <summary>
		/// Sets each station's package and picks the matching icon; any other value gets the empty
		/// icon.
		/// </summary>
		private void NetworkGameWorldStations(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldStation evt = EventWorldStation.Read(this.network.incoming);

				EntityStation station = this.world.entityStations[evt.index];

				station.CurrentPackage = (EntityStationType)evt.current;

				switch (station.CurrentPackage)
				{
					case EntityStationType.Random:
						station.drawRectangle = this.stationRandomRect;
						break;
					case EntityStationType.Health:
						station.drawRectangle = this.stationHealthRect;
						break;
					case EntityStationType.Ammo:
						station.drawRectangle = this.stationAmmoRect;
						break;
					default:
						station.drawRectangle = this.stationNoneRect;
						break;
				}
			}
		}
		/// <summary>
		/// Copies the per-team access flags for a section; CheckSectionCollision reads them in
		/// Update.
		/// </summary>
		private void NetworkGameWorldSections(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldSection evt = EventWorldSection.Read(this.network.incoming);

				EntitySection section = this.world.entitySections[evt.index];

				section.AllowTeamA = evt.allowTeamA;
				section.AllowTeamB = evt.allowTeamB;
				section.AllowTeamC = evt.allowTeamC;
				section.AllowTeamD = evt.allowTeamD;
			}
		}
		/// <summary>
		/// Overwrites capture point state; UpdateEntityCaptures turns it into sounds and light
		/// colors.
		/// </summary>
		private void NetworkGameWorldCaptures(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldCapture evt = EventWorldCapture.Read(this.network.incoming);

				EntityCapture capture = this.world.entityCaptures[evt.index];

				// See if anything has changed and update them...
				capture.state = (EntityCaptureState)evt.state;
				capture.Team = (Team)evt.team;
				capture.actingTeam = (Team)evt.actingTeam;
				capture.currentTeam = (Team)evt.currentTeam;
				capture.percentage = evt.percentage;
			}
		}
		/// <summary>
		/// Overwrites reactor progress and state.
		/// </summary>
		private void NetworkGameWorldReactors(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldReactor evt = EventWorldReactor.Read(this.network.incoming);

				EntityReactor reactor = this.world.entityReactors[evt.index];

				// See if anything has changed and update them...
				EntityReactorState state = (EntityReactorState)evt.state;

				reactor.activityPercentage = evt.activityPercentage;
				reactor.armedPercentage = evt.armedPercentage;

				// The explosion plays only on a change to Blown after an earlier update set
				// alreadySwitched, so a reactor first received as blown does not explode on
				// screen.
				if (state != reactor.state && state == EntityReactorState.Blown && reactor.alreadySwitched)
				{
					this.baseExplosionEffect.Trigger(reactor.position);
					this.camera.Shake(0.90f, 10f, Vector2.Distance(reactor.position, this.camera.Position), 600f);
					Manager.Sound.PlaySfxCue("Base_Explode", reactor.position, true);
				}

				reactor.state = state;
				reactor.alreadySwitched = true;
			}
		}
		/// <summary>
		/// Flags take the server's carrier and position each packet; UpdateEntityFlags then moves
		/// carried flags onto their carrier.
		/// </summary>
		private void NetworkGameWorldFlags(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventWorldFlag evt = EventWorldFlag.Read(this.network.incoming);

				EntityFlag flag = this.world.entityFlags[evt.index];

				// See if anything has changed and update them...
				EntityFlagState state = (EntityFlagState)evt.state;

				flag.player = evt.player;
				flag.position = evt.position;

				// Animation for changes
				if (state != flag.state)
					flag.state = state;
			}
		}

		/// <summary>
		/// Reads one stats packet: tick, round and match status, two message bytes, nine section
		/// counts and the score lists, then each section in order. Afterwards it refreshes the
		/// spawn buttons and re-chooses every player's textures.
		/// </summary>
		private void NetworkGameStats()
		{
			if (!this.Running)
				return;

			this.screenDiag.UpdateStatsGraph(this.network.incoming.LengthBytes);

			// Update LOCAL player
			UInt32 tick = this.network.incoming.ReadUInt32();

			// Status flags!
			Boolean statusEndround = this.network.incoming.ReadBoolean();
			Boolean statusEndmatch = this.network.incoming.ReadBoolean();

			Byte timerMessage = this.network.incoming.ReadByte();
			Byte swapsMessage = this.network.incoming.ReadByte();

			// Endmatch wins over Endround. Endround starts only while the match goes on, and
			// clearing it returns to Playing. Going from Endmatch back to Playing is never done
			// here.
			if (this.Endmatch != statusEndmatch && statusEndmatch != false)
			{
				this.Endmatch = statusEndmatch;
				this.TriggerEndmatch(statusEndmatch);
			}
			else if (!statusEndmatch && this.Endround != statusEndround && statusEndround != false)
			{
				this.Endround = statusEndround;
				this.TriggerEndround(statusEndround);
			}
			else if (this.Endround && !statusEndround)
			{
				this.Playing = true;
			}

			// Headers for players
			Byte iScores = this.network.incoming.ReadByte();
			Byte iPlayers = this.network.incoming.ReadByte();
			Byte iDeaths = this.network.incoming.ReadByte();
			Byte iSpawns = this.network.incoming.ReadByte();
			Byte iSwitches = this.network.incoming.ReadByte();
			Byte iPickups = this.network.incoming.ReadByte();
			Byte iScored = this.network.incoming.ReadByte();
			Byte iChat = this.network.incoming.ReadByte();
			Byte iMode = this.network.incoming.ReadByte();

			// iScores counts entries in both lists: all round scores come first, then all global
			// scores.
			this.scoresRound.Clear();
			this.scoresGlobal.Clear();
			for (int i = 0; i < iScores; i++) this.scoresRound.Add(this.network.incoming.ReadInt16());
			for (int i = 0; i < iScores; i++) this.scoresGlobal.Add(this.network.incoming.ReadInt16());

			// Only if needed RELEVANT packets will be read!
			if (iPlayers > 0) this.NetworkGameStatsPlayers(iPlayers);
			if (iDeaths > 0) this.NetworkGameStatsDeath(iDeaths);
			if (iSpawns > 0) this.NetworkGameStatsSpawn(iSpawns);
			if (iSwitches > 0) this.NetworkGameStatsSwitch(iSwitches);
			if (iPickups > 0) this.NetworkGameStatsPickup(iPickups);
			if (iScored > 0) this.NetworkGameStatsScore(iScored);
			if (iChat > 0) this.NetworkGameStatsChat(iChat);
			if (iMode > 0) this.NetworkGameStatsMode(iMode);

			// Spawn buttons are only enabled while the player is dead and no request is pending.
			this.screenSpawn.UpdateButtons(this.player.team, !this.network.spawnRequestSent && !this.player.active);
			this.SwapPlayerTextures();
		}
		/// <summary>
		/// Copies team, level, loadout and score values into each known player. An unknown index
		/// asks the server for that player and skips the record.
		/// </summary>
		private void NetworkGameStatsPlayers(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventStatsPlayer evt = EventStatsPlayer.Read(this.network.incoming, this.world.mode);
				Player player;

				if (evt.index == this.network.playerIndex)
				{
					player = this.player;

					// Secondary sync for gun race loadout or if equipment needs update
					if (this.world.mode == GameMode.GunRace && player.weaponPrimaryO != evt.wPrimaryO)
					{
						// A GunRace weapon change re-arms the local loadout on slot 0 at once,
						// keeping the skill and melee state; the new index must be stored first
						// because WeaponsReset reads it.
						player.weaponPrimaryO = evt.wPrimaryO;
						this.WeaponsReset(player.active, 0, false);
					}
				}
				else if (this.network.players.ContainsKey(evt.index))
				{
					player = this.network.players[evt.index];
				}
				else
				{
					this.network.SendPlayerRequest(evt.index);
					continue;
				}

				player.team = (Team)evt.team;
				player.level = evt.level;
				player.levelSub = evt.levelSub;
				player.levelLim = evt.levelLim;
				player.skill = evt.skill;
				player.skillO = evt.skillO;
				player.grenade = evt.grenade;
				player.grenadeO = evt.grenadeO;
				player.weaponPrimary = evt.wPrimary;
				player.weaponPrimaryO = evt.wPrimaryO;
				player.weaponSecondary = evt.wSecondary;
				player.weaponSecondaryO = evt.wSecondaryO;
				player.score = evt.score;
				player.kills = evt.kills;
				player.deaths = evt.deaths;
				player.ping = evt.ping;
			}
		}
		/// <summary>
		/// Applies deaths. Records with an unknown killer or victim are skipped. A local victim
		/// sees the killcam and goes into the dead state. Apart from restarts, a corpse, a death
		/// sound and a kill feed line are added; suicides show a single name.
		/// </summary>
		private void NetworkGameStatsDeath(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventStatsDeath evt = EventStatsDeath.Read(this.network.incoming);
				DeathCause cause = (DeathCause)evt.cause;

				Player killer;
				if (evt.killer == this.network.playerIndex)
					killer = this.player;
				else if (this.network.players.ContainsKey(evt.killer))
					killer = this.network.players[evt.killer];
				else
					continue;

				Player victim;
				if (evt.victim == this.network.playerIndex)
				{
					victim = this.player;
					victim.overlayTimeElapsed = victim.overlayTimeLimit;
					this.screenKillcam.ShowKillcam(killer, cause, evt.causeText, evt.weapon);

					// Restart deaths never show the killcam, even when the server enables it.
					this.SwapPlayerState(false, evt.wait, this.network.killcam && !(cause == DeathCause.ByRestart));
				}
				else if (this.network.players.ContainsKey(evt.victim))
				{
					victim = this.network.players[evt.victim];
					victim.active = false;
				}
				else
					continue;

				// Player has a cadaver!
				if (cause != DeathCause.ByRestart)
				{
					Manager.Sound.PlaySfxCue("Player_Death", victim.position, true);
					this.deadPlayers.Add(victim.position, victim.rotation);

					if (evt.killer == evt.victim)
						this.screenEvent.AddEvent(victim.name, "", evt.causeText, victim.drawNameColor, Color.White);
					else
						this.screenEvent.AddEvent(killer.name, victim.name, "[" + evt.causeText + "]", killer.drawNameColor, victim.drawNameColor);
				}
			}
		}
		/// <summary>
		/// Places spawned players. The local player is activated, its pending request cleared and
		/// its grenade count stored before SwapPlayerState(true), because the WeaponsReset inside
		/// it copies that count.
		/// </summary>
		private void NetworkGameStatsSpawn(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventStatsSpawn evt = EventStatsSpawn.Read(this.network.incoming);
				if (evt.index == this.network.playerIndex)
				{
					this.player.active = true;
					this.player.position = evt.position;
					this.player.posnetwork = evt.position;
					this.player.healthMax = evt.healthMax;
					this.player.ActivateOverlay(false);

					this.network.spawnRequestSent = false;
					this.lastGrenadeSpawnCount = evt.grenades;
					this.SwapPlayerState(true);
				}
				else if (this.network.players.ContainsKey(evt.index))
				{
					Player player = this.network.players[evt.index];
					player.position = evt.position;
					player.posnetwork = evt.position;
					player.drawOverlay = false;
					player.drawOverlayBullet = false;
				}
			}
		}
		/// <summary>
		/// Reports team switch results. The local player's pending switch request is cleared either
		/// way. A refusal is explained by its cause, and any cause not listed is reported as an
		/// unbalancing refusal. Remote players are only announced when they did switch.
		/// </summary>
		private void NetworkGameStatsSwitch(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventStatsSwitch evt = EventStatsSwitch.Read(this.network.incoming);

				if (evt.index == this.network.playerIndex)
				{
					this.network.switchRequestSent = false;

					if (evt.switched)
						this.screenEvent.AddEvent(player.name, "", "switched teams", Color.White, Color.White);
					else
						switch ((SwitchCause)evt.message)
						{
							case SwitchCause.GameEnding:
								this.screenEvent.AddEvent("You", "", "cannot switch teams because the game is almost finishing.", Color.White, Color.White);
								break;
							case SwitchCause.GameFlood:
								this.screenEvent.AddEvent("You", "", "cannot switch teams so soon after switching.", Color.White, Color.White);
								break;
							case SwitchCause.TeamFull:
								this.screenEvent.AddEvent("You", "", "cannot switch teams because that team is full.", Color.White, Color.White);
								break;
							default:
								this.screenEvent.AddEvent("You", "", "cannot switch teams since it would make the game unbalanced.", Color.White, Color.White);
								break;
						}
				}
				else if (this.network.players.ContainsKey(evt.index))
				{
					if (evt.switched)
						this.screenEvent.AddEvent(this.network.players[evt.index].name, "", "switched teams", this.network.players[evt.index].drawNameColor, Color.White);
				}
			}
		}
		/// <summary>
		/// A local pickup plays a sound and shows a score text, and an ammo pickup also restocks
		/// the weapons. Remote pickups go to the event feed, with the package type lowercased, so
		/// Health reads "picked up health".
		/// </summary>
		private void NetworkGameStatsPickup(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventStatsPickup evt = EventStatsPickup.Read(this.network.incoming);

				EntityStationType type = (EntityStationType)evt.type;
				if (evt.picker == this.network.playerIndex)
				{
					Manager.Sound.PlaySfxCue("Station_Pickup", this.player.position);

					if (type == EntityStationType.Health)
						this.floatingScores.Add(CreateScore(this.player.position, "PICKUP HEALTH", 1.5f, Color.White * 0.8f, 0, 50));

					else if (type == EntityStationType.Ammo)
					{
						this.WeaponsRestock();
						this.floatingScores.Add(CreateScore(this.player.position, "PICKUP AMMO", 1.5f, Color.White * 0.8f, 0, 50));
					}
				}
				else if (this.network.players.ContainsKey(evt.picker))
				{
					this.screenEvent.AddEvent(this.network.players[evt.picker].name, "", String.Format("picked up {0}", type.ToString().ToLower().Replace("EntityStationType.", "")), this.network.players[evt.picker].drawNameColor, Color.White);
				}
			}
		}
		/// <summary>
		/// Only the local player's score events are shown. A message and sound are chosen for the
		/// type, and the amount is appended, so a team kill worth 10 reads "TEAMKILL -10" in
		/// orange-red.
		/// </summary>
		private void NetworkGameStatsScore(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventStatsScore evt = EventStatsScore.Read(this.network.incoming);

				ScoreType type = (ScoreType)evt.type;
				float length = Consts.FSCORE_LIFESPAN_OBJECTIVE;
				String message = "";
				String soundString = "Score";

				Color colorText = Color.White;

				if (evt.player == this.network.playerIndex)
				{
					switch (type)
					{
						case ScoreType.Kill:
							message = "KILL +";
							soundString = "Score_Kill";
							break;
						case ScoreType.KillFF:
							message = "TEAMKILL -";
							colorText = Color.OrangeRed;
							soundString = "Score_Negative";
							break;
						case ScoreType.PointCaptured:
							message = "POINT CAPTURED +";
							soundString = "Score_Capture";
							break;
						case ScoreType.PointCapturedAssist:
							message = "POINT CAPTURED ASSIST +";
							soundString = "Score_Capture";
							break;
						case ScoreType.PointNeutralized:
							message = "POINT NEUTRALIZED +";
							soundString = "Score_Capture";
							break;
						case ScoreType.PointNeutralizedAssist:
							message = "POINT NEUTRALIZED ASSIST +";
							soundString = "Score_Capture";
							break;
						case ScoreType.BaseArmed:
							message = "BASE ARMED +";
							soundString = "Score_Capture";
							break;
						case ScoreType.BaseArmedAssist:
							message = "BASE ARMED ASSIST +";
							soundString = "Score_Capture";
							break;
						case ScoreType.BaseDefused:
							message = "BASE DEFENDED +";
							soundString = "Score_Capture";
							break;
						case ScoreType.BaseDefusedAssist:
							message = "BASE DEFENDED ASSIST +";
							soundString = "Score_Capture";
							break;
						case ScoreType.BaseBlown:
							message = "BASE BLOWN +";
							soundString = "Score_Capture";
							break;
						case ScoreType.FlagTaken:
							message = "FLAG TAKEN +";
							soundString = "Score_Capture";
							break;
						case ScoreType.FlagPickedUp:
							message = "FLAG PICKED UP +";
							soundString = "Score_Capture";
							break;
						case ScoreType.FlagReturned:
							message = "FLAG RETURNED +";
							soundString = "Score_Capture";
							break;
						case ScoreType.FlagCaptured:
							message = "FLAG CAPTURED +";
							soundString = "Score_Capture";
							break;
						default:
							message = "+";
							soundString = "Score_Kill";
							break;
					}

					Manager.Sound.PlaySfxCue(soundString, this.player.position);
					this.floatingScores.Add(CreateScore(this.player.position, String.Format("{0}{1}", message, evt.amount), length, colorText * 0.8f, 0, 50));
				}
			}
		}
		/// <summary>
		/// Shows a message when it is public (pvt 0) or addressed to the local player, and also
		/// sent to everyone or to the local team. System messages go to the HUD banner, everything
		/// else to chat.
		/// </summary>
		private void NetworkGameStatsChat(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventStatsChat evt = EventStatsChat.Read(this.network.incoming);

				Team team = (Team)evt.team;
				if (evt.pvt == 0 || evt.pvt == this.network.playerIndex)
					if (team == Team.Everyone || this.player.team == team)
					{
						if (evt.system)
							this.screenHUD.ChangeServerMessage(true, evt.message);
						else
							this.screenChat.Write(evt.index, evt.name, evt.message, evt.receiver, team);
					}
			}
		}
		/// <summary>
		/// Shows mode messages addressed to everyone, or to the local team when team is set (index
		/// is the team), or to the local player when it is not (index is the player). Only the
		/// Predator messages are handled, which fits the cast to the Predator screen.
		/// </summary>
		private void NetworkGameStatsMode(Byte count)
		{
			for (int i = 0; i < count; i++)
			{
				EventStatsMode evt = EventStatsMode.Read(this.network.incoming);

				GameModeMessage msg = (GameModeMessage)evt.message;

				if (evt.all || ((evt.team || (evt.index == this.network.playerIndex)) && (!evt.team || evt.index == (int)this.player.team)))
					switch (msg)
					{
						case GameModeMessage.PredatorMatchStart:
						case GameModeMessage.PredatorRoundWinA:
						case GameModeMessage.PredatorRoundWinB:
							((ScreenMultiplayerUiModePredator)this.screenGameMode).ShowMessage(msg, evt.aux);
							break;
					}
			}
		}
		/// <summary>
		/// Reads the voice records: per record two byte counts, then that many length-prefixed
		/// packets, each aligned to a byte before its data.
		/// </summary>
		private void NetworkGameVoip()
		{
			if (!this.Running) return;

			this.screenDiag.UpdateVoipGraph(this.network.incoming.LengthBytes);

			Byte iRecord = this.network.incoming.ReadByte();
			if (iRecord == 0) return;

			for (int j = 0; j < iRecord; j++)
			{
				Byte iCPacket = this.network.incoming.ReadByte();
				Byte iTPacket = this.network.incoming.ReadByte();

				for (int i = 0; i < iTPacket; i++)
				{
					Int32 iPacketSize = this.network.incoming.ReadInt32();
					this.network.incoming.SkipPadBits();
					Byte[] data = this.network.incoming.ReadBytes(iPacketSize);
				}
			}
		}
		/// <summary>
		/// Prints the server's reply to a "server" console command.
		/// </summary>
		private void NetworkGameRcon()
		{
			if (!this.Running) return;

			Manager.Console.Write(this.network.incoming.ReadString(), ManagerConsole.COLOR_NORMAL);
		}

		#endregion
		#region Network - Connect

		/// <summary>
		/// First handshake reply. It reads the server properties, drops a stored password when the
		/// server needs none and ends the session when one is needed but empty, then loads the map.
		/// </summary>
		private void NetworkConnectHello()
		{
			Manager.Loading.Write("Loading", "Reading server info...");

			this.network.ReadServerProperties();

			if (!this.network.serverPassReq)
				this.network.serverPass = "";
			else if (this.network.serverPass == "")
			{
				Manager.ShowAlert("Can't connect", "Server requires a password");
				this.network.Disconnect("No password provided");
				Manager.RemoveScreen(this);
				return;
			}

			this.GameLoadMap(this.network.serverMap);
		}
		/// <summary>
		/// Reads the initial state of each entity, tagged by a type string, by calling the matching
		/// world handler with a count of one. It then sets loadedEntities and acknowledges.
		/// </summary>
		private void NetworkConnectEntities()
		{
			Manager.Loading.Write("Loading", "Reading entity data...");

			Int16 count = this.network.incoming.ReadInt16();

			for (Int16 i = 0; i < count; i++)
			{
				switch (this.network.incoming.ReadString())
				{
					case "Light":
						this.NetworkGameWorldLights(1);
						break;
					case "Section":
						this.NetworkGameWorldSections(1);
						break;
					case "Station":
						this.NetworkGameWorldStations(1);
						break;
					case "Capture":
						this.NetworkGameWorldCaptures(1);
						break;
					case "Reactor":
						this.NetworkGameWorldReactors(1);
						break;
					case "Flag":
						this.NetworkGameWorldFlags(1);
						break;
				}
			}
			this.loadedEntities = true;

			this.network.SendLoadedEntities();

			Manager.Loading.Write("Loading", "Waiting for weapon info...");
			Manager.Console.Write("Received entity data.", ManagerConsole.COLOR_NORMAL);
		}
		/// <summary>
		/// Reads the weapon list and, for GunRace, the ordered list of race weapons with kills and
		/// melee flags, then sets loadedWeapons and acknowledges.
		/// </summary>
		private void NetworkConnectWeapons()
		{
			Manager.Loading.Write("Loading", "Reading weapon data...");

			this.WeaponsInitialize();

			Boolean gunrace = this.network.incoming.ReadBoolean();
			if (gunrace)
			{
				this.network.gunRaceWeapons = new List<GunRaceWeapon>();

				Byte currentCount = this.network.incoming.ReadByte();
				for (Byte i = 0; i < currentCount; i++)
					this.network.gunRaceWeapons.Add(new GunRaceWeapon { id = this.network.incoming.ReadByte(), kills = this.network.incoming.ReadByte(), melee = this.network.incoming.ReadBoolean() });
			}

			this.loadedWeapons = true;

			this.network.SendLoadedWeapons();

			Manager.Loading.Write("Loading", "Waiting for skill info...");
			Manager.Console.Write("Received weapon data.", ManagerConsole.COLOR_NORMAL);
		}
		/// <summary>
		/// Reads the skill list, sets loadedSkills and acknowledges.
		/// </summary>
		private void NetworkConnectSkills()
		{
			Manager.Loading.Write("Loading", "Reading skills data...");

			this.SkillsInitialize();

			this.loadedSkills = true;

			this.network.SendLoadedSkills();

			Manager.Loading.Write("Loading", "Waiting for player info...");
			Manager.Console.Write("Received skill data.", ManagerConsole.COLOR_NORMAL);
		}
		/// <summary>
		/// Creates the local player and the remote players from the list, and adds every flashlight
		/// to the dynamic lights. It uses world.textureLight, so it relies on the map having been
		/// loaded first.
		/// </summary>
		private void NetworkConnectPlayers()
		{
			Manager.Loading.Write("Loading", "Reading player list...");

			this.player = this.network.ReadPlayerList(this.texturePlayer, this.world.textureLight);
			this.world.krypton.LightsDynamic.AddRange(this.network.ReturnPlayerLights());
			this.world.krypton.LightsDynamic.Add(this.player.flashlight);
			this.loadedPlayers = true;

			this.network.SendLoadedPlayers();

			Manager.Loading.Write("Loading", "Waiting for acknowledgement...");
			Manager.Console.Write("Received player data.", ManagerConsole.COLOR_NORMAL);
		}
		/// <summary>
		/// The last server-side flag; once it is set, the next GameLoadCheck can finish loading.
		/// </summary>
		private void NetworkConnectReady()
		{
			this.loadedReady = true;

			Manager.Loading.Write("Loading", "Finalizing...");
			Manager.Console.Write("Received ready flag from server.", ManagerConsole.COLOR_NORMAL);
		}

		/// <summary>
		/// Starts a download into Globals.Path and shows its progress on the loading screen.
		/// </summary>
		private void NetworkFileHeader()
		{
			this.network.fileReceiver = new FileReceiver(this.network.incoming, Globals.Path);
			Manager.Loading.Write("Downloading file", String.Format("{0} (@ {1}/s)", this.network.fileReceiver.filePath, this.network.fileReceiver.speed), 0f);
		}
		/// <summary>
		/// Receive returns true when the file is complete, and the map load is retried then.
		/// </summary>
		private void NetworkFileBytes()
		{
			if (!this.network.fileReceiver.Receive(this.network.incoming))
				Manager.Loading.Write("Downloading file", String.Format("{0} ({1}/s)", this.network.fileReceiver.filePath, this.network.fileReceiver.speed), this.network.fileReceiver.percentage);
			else
				this.GameLoadMap(this.network.serverMap);
		}

		#endregion
		#region Network - Id/Status

		/// <summary>
		/// Adds a player who joined mid-session. Indices already known are ignored before anything
		/// else is read from the packet. The trailing bool decides whether the join is announced.
		/// </summary>
		private void NetworkStatusConnected()
		{
			if (!this.Running) return;

			Int64 id = this.network.incoming.ReadInt64();
			Byte index = this.network.incoming.ReadByte();

			if (this.network.players.ContainsKey(index)) return;

			Player player = this.network.PlayerConnected(index, id, this.texturePlayer, this.world.textureLight);
			this.world.krypton.LightsDynamic.Add(player.flashlight);

			if (this.network.incoming.ReadBoolean())
				this.screenEvent.AddEvent(player.name, "", "connected", player.drawNameColor, Color.White);
		}
		/// <summary>
		/// Removes a departed player and its flashlight; unknown indices are ignored.
		/// </summary>
		private void NetworkStatusDisconnected()
		{
			if (!this.Running) return;

			Byte index = this.network.incoming.ReadByte();
			if (!this.network.players.ContainsKey(index)) return;

			Player player = this.network.PlayerDisconnected(index);
			this.world.krypton.LightsDynamic.Remove(player.flashlight);
			this.screenEvent.AddEvent(player.name, "", "disconnected", player.drawNameColor, Color.White);
		}

		#endregion
		#region Network - Server Disconnect

		/// <summary>
		/// Handles the server closing the connection. A finished match or a restart reason marks
		/// the session for restart: reason strings are stored for the next session's LoadContent,
		/// and this screen is removed. Any other reason removes the screen and shows an alert.
		/// </summary>
		private void NetworkServerDisconnect()
		{
			Manager.screenDefaultReasonTitle = "";
			Manager.screenDefaultReasonMessage = "";

			String reason = this.network.incoming.ReadString();
			// A restart is recognised only by this exact reason text or by the match having ended.
			this.roundFinished = this.Endmatch || reason == "Restarting...";

			if (this.Running)
				this.Disconnected = true;

			if (!this.roundFinished)
			{
				// This exact server text is replaced with a clearer version message for the
				// player.
				if (reason == "Wrong application identifier!")
					reason = "Game version is incompatible with the server";

				Manager.RemoveScreen(this);
				Manager.ShowAlert("Disconnected from server", reason);
			}
			else
			{
				Manager.screenDefaultReasonTitle = "Server is changing map";
				Manager.screenDefaultReasonMessage = "Reinitializing the game session...";

				Manager.Loading.Write(Manager.screenDefaultReasonTitle, Manager.screenDefaultReasonMessage);
				Manager.RemoveScreen(this);
			}

		}
		#endregion

		#endregion
	}
}
