#region Using Statements
using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Game.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
#endregion

namespace Telrerex.Game.Core
{
	/// <summary>
	/// The game object. Screens is kept in z-order: lower indices draw first, and higher indices
	/// get input first.
	/// </summary>
	public class Manager : Microsoft.Xna.Framework.Game
	{
		#region Properties
		public GraphicsDeviceManager Graphics { get; private set; }			// Graphics device
		public SpriteBatch Batch { get; private set; }					// The game sprite batch used for drawing
		public PoemStack Poems { get; private set; }					// Used for handling user poems
		public Input Input { get; private set; }					// Used for handling input devices
		public Sound Sound { get; private set; }					// Used for handling sound and music & checking for errors
		public ManagerHost Server { get; private set; }					// Used for hosting the game
		public ManagerLoading Loading { get; private set; }				// Used for loading screen
		public ManagerConsole Console { get; private set; }				// Used for debug console
		public ManagerConfig Configuration { get; private set; }			// Used to keep track of configuration options

		/// <summary>
		/// Set before base.Initialize runs LoadContent. Screens added earlier skip loading in
		/// AddScreen and are loaded by the loop in LoadContent.
		/// </summary>
		private bool initialized = false;						// Whether or not the initialize method has already been called
		private bool framerate = false;							// Whether the framerate is visible or not
		private bool tracescr = false;							// Whether the screen debugger is visible or not
		private string tracescrstr = "";						// The current string/buffer used for the screen debugger
		
		private bool loading = false;							// Whether the loading screen is visible or not
		private bool console = false;							// Whether the console is visible or not
		private bool draw = false;							// Whether drawing is allowed or not

		public Texture2D textureIconsMenu;						// The main texture sprite sheet for Telrerex
		
		public int DisplayWidth { get { return GraphicsDevice.PresentationParameters.BackBufferWidth; } }		// The width of the displayed screen
		public int DisplayHeight { get { return GraphicsDevice.PresentationParameters.BackBufferHeight; } }	// The height of the displayed screen
		public bool DisplayFull { get { return GraphicsDevice.PresentationParameters.IsFullScreen; } }		// Whether the game is in fullscreen or not

		public string screenDefaultType = "Multiplayer";				// The default screen if user is offline [Menu, Multiplayer, Singleplayer]
		public string screenDefaultReasonTitle = "";				// The title to show if the user is being kicked / crashed from the server
		public string screenDefaultReasonMessage = "";				// The message to show if the user is being kicked / crashed from the server
		public string screenTraceActive = "";					// The current active screen (the screen that's receiving focus)

		public bool lastConnectValid = false;					// Whether the previous connection variables are set or not
		public string lastConnectIP = "127.0.0.1";					// Previous connection IP address used
		public string lastConnectPass = "";						// Previous connection password used
		public int lastConnectPort = 27100;						// Previous connection port

		public ScreenGroup mainGroup;							// The main screen group
		private List<Screen> Screens;						// The screens in their respective z-order
		private List<Screen> ScreensToUpdate;					// The screens to be updated
		public bool CancelConsole = false;						// Whether to ignore the key to change console visibility on the current frame
		public bool CancelFocus = false;						// Whether to ignore all other update methods for all screens
		public bool ForceReload = false;						// Whether the next update will force a reload to all screen
		public bool ConsoleIsVisible { get { return this.console; } }			// Whether the console is open or not
		public bool LoadingIsVisible { get { return this.loading; } }			// Whether the loading is visible or not
		#endregion

		#region Constructor
		public Manager()
		{
			this.Content.RootDirectory = "Content";
			this.Graphics = new GraphicsDeviceManager(this);						// Graphics device manager
			this.Poems = new PoemStack();									// Poem list
			this.Input = new Input(this);									// Input handler
			this.Screens = new List<Screen>();								// Screen list
			this.ScreensToUpdate = new List<Screen>();							// Screen list to be updated
			this.Configuration = new ManagerConfig(Globals.Path + "config.cfg");				// Config Manager
			// Applied before the device exists, so the first device is created at the configured
			// resolution.
			this.Configuration.ChangeResolution(Graphics);							// Change resolution to config values

			this.IsMouseVisible = true;									// Windows mouse visible
			this.IsFixedTimeStep = Configuration.clientFixedStep;						// Fixed time step or not
		}
		#endregion

		protected override void Initialize()
		{
			// The reset handler only flags ForceReload; the screens themselves reload at the start
			// of the next Update.
			Graphics.DeviceReset += ReloadContent;				// On device reset --> reload all content for both manager and active screens
			initialized = true;							// Mark this as Initialized
			base.Initialize();
		}

		protected override void LoadContent()
		{
			// Initialize the Sprite Batch
			this.Batch = new SpriteBatch(GraphicsDevice);

			// Initialize the Sound Engine
			this.Sound = new Sound(this.Content);
			this.Sound.VolumeEffects = this.Configuration.clientVolumeEffects;
			this.Sound.VolumeMusic = this.Configuration.clientVolumeMusic;
			// Reads Console when the handler fires; Console is only assigned further down in this
			// method.
			this.Sound.CueError += (Exception ex) =>
			{
				this.Console.Write("Error playing sound: " + ex.Message, ManagerConsole.COLOR_ERROR);
			};

			Globals.TextureBlank = World.GenerateBlankTexture(GraphicsDevice);		// Generate a blank texture
			Globals.TextureMissing = World.GenerateMissingTexture(GraphicsDevice);		// Generate missing texture
			// Polygons shares the same blank texture instead of making its own.
			Polygons.textureBlank = Globals.TextureBlank;						// Change the polygon blank texture

			Program.fontChat = Content.Load<SpriteFont>("Fonts/Chat");			// Load font: Chat
			Program.fontChatSmall = Content.Load<SpriteFont>("Fonts/ChatSmall");		// Load font: Chat small
			Program.fontConsolas = Content.Load<SpriteFont>("Fonts/Consolas");		// Load font: Consolas
			Program.fontTitle = Content.Load<SpriteFont>("Fonts/Title");
			Program.fontSubtitle = Content.Load<SpriteFont>("Fonts/Subtitle");

			textureIconsMenu = this.Content.Load<Texture2D>("GUI/IconsMenu");		// Load main texture sprite sheet

			this.Console = new ManagerConsole(this);					// Initialize console
			this.Console.Reset();

			this.Console.AddFunction(null,
				"tracescr", (e, p) =>
				{
					this.Console.Write(string.Format("tracescr is now {0}", tracescr = !tracescr), ManagerConsole.COLOR_NORMAL);
				},
				"Toggles the screen debug viewer.",
				"tracescr", false, false);

			this.Console.AddFunction(null,
				"fps", (e, p) =>
				{
					this.Console.Write(string.Format("fps is now {0}", framerate = !framerate), ManagerConsole.COLOR_NORMAL);
				},
				"Toggles the framerate viewer.",
				"fps", false, true);

			this.Loading = new ManagerLoading(this);					// Initialize loading
			this.Loading.Reset();

			this.Server = new ManagerHost(this);						// Game server to be used later

			// Loads screens that were added before initialized was set.
			foreach (Screen screen in this.Screens)						// For each screen
			{
				if (screen.Manager == this) screen.LoadContent();			// If on this manager, load content
			}

			// Draw returns early until this point, so nothing draws before the fonts, batch and
			// console exist.
			draw = true;								// Draw is now permitted

			base.LoadContent();

			mainGroup = new ScreenGroup(this, new ScreenMain(), true);			// Load Main Screen

			this.ProcessStart();								// Process start parameters
		}
		/// <summary>
		/// Runs on a graphics device reset; the screen reload is deferred to Update through
		/// ForceReload.
		/// </summary>
		protected void ReloadContent(object sender, EventArgs e)
		{
			Loading.Reset();
			Console.Reset();

			Console.Write("\nGraphicsDevice reset! Forcing reset to all screens...", ManagerConsole.COLOR_ERROR);
			ForceReload = true;
		}

		/// <summary>
		/// Screens are unloaded bottom-most first, and the config is saved on the way out.
		/// </summary>
		protected override void UnloadContent()
		{
			Server.StopHosting(false);							// Stop hosting
			while (this.Screens.Count > 0)						// While there's screens remaining
			{
				this.Screens[0].UnloadContent();					// Unload the first one's content		
				this.Screens.RemoveAt(0);							// Then remove it
			}

			Configuration.Save(true);
			base.UnloadContent();
		}
		/// <summary>
		/// Empties the screen list with ExitContent, so a later UnloadContent finds no screens left
		/// to unload.
		/// </summary>
		protected override void OnExiting(object sender, EventArgs args)
		{
			Server.StopHosting(false);							// Stop hosting
			while (this.Screens.Count > 0)						// While there's screens remaining
			{
				this.Screens[0].ExitContent();						// Exit the first one's content
				this.Screens.RemoveAt(0);							// Then remove it
			}

			base.OnExiting(sender, args);
		}

		#region Mouse trap
		/// <summary>
		/// SDL2 call used to confine the mouse; Window.Handle is passed to it as the SDL window.
		/// </summary>
		[DllImport("libSDL2-2.0.so.0")]
		static extern void SDL_SetWindowGrab(IntPtr window, bool grabbed);
		#endregion

		protected override void Update(GameTime gameTime)
		{
			// The trace buffer is rebuilt every frame.
			if (this.tracescr)								// If tracing the screen states
				tracescrstr =									// Create a buffer
					"";
			
			if (IsActive)									// If the window is active / focused
			{
				// Mode 1 grabs the mouse only in fullscreen, mode 2 always, and any other value
				// releases it. The grab is only updated while the window is focused.
				if (Configuration.screenMousetrap == 1 && Graphics.IsFullScreen			// If under fullscreen trap or free mouse trap and is fullscreen
					|| Configuration.screenMousetrap == 2)
					SDL_SetWindowGrab(Window.Handle, true);
				else
					SDL_SetWindowGrab(Window.Handle, false);
			}

			Globals.UpdateFramerate(gameTime);						// Update the framerate (count or reset)

			if (ForceReload)								// If forced to reload all screens
			{
				Console.Write("Reloading all screens...", ManagerConsole.COLOR_DEBUG);

				// Records the current back buffer size in the config before the screens reload
				// against it.
				Configuration.ChangeResolutionValues(DisplayWidth, DisplayHeight, DisplayFull);

				// Iterates a copy so screens can add or remove screens during ReloadContent.
				List<Screen> screens = new List<Screen>(Screens);				// Create a new list reference instead
				while (screens.Count > 0)							// While there's screens remaining
				{
					screens[0].ReloadContent();						// Reload the first one's content		
					screens.RemoveAt(0);							// Then remove it
				}
				ForceReload = false;
			}

			// A per-frame snapshot: screens added during this frame's updates wait until the next
			// frame.
			ScreensToUpdate.Clear();							// Clear the screen's to be updated to receive events
			
			foreach (Screen screen in Screens)						// For each screen
			{
				if (screen.Loaded && screen.Updating)					// If the screen's content is loaded and is allowed to update
					ScreensToUpdate.Add(screen);						// Add to the update list instead

				// If we're in Debug Trace mode
				if (tracescr)
				{
					tracescrstr += string.Format(						// Add screen to the list
						"\n{0} ({1})",
						screen.GetType().ToString().Replace("Telrerex.Game.", "").Replace("Screens.", ""),
						screen.State
					);
				}
			}

			this.Input.Update();		// Update input
			this.Sound.Update();		// Update sound
			this.Poems.Update(Globals.Delta);	// Update poems regardless of state

			// Each screen is taken off before its Update runs, and the flags are checked again
			// because an earlier update may have removed or paused it; RemoveScreen also drops it
			// from this list.
			while (ScreensToUpdate.Count > 0)					// While there's screens remaining
			{
				Screen screen = ScreensToUpdate[0];					// Get the first one
				ScreensToUpdate.RemoveAt(0);						// Remove it

				if (screen.Loaded && screen.Updating)					// If it's loaded and can update
					screen.Update(gameTime);						// Update it
			}

									// Trace Debug

			if (tracescr && tracescrstr.Length <= 0)				// If tracing screen states and the debug string is empty
			{
				tracescrstr += "\n  No screens";					// Add a blank screen line
			}

			if (IsActive)									// If the window is active / focused
			{
				if (tracescr) tracescrstr += "\n";					// New lines for debugger text
				
				// Cleared every frame; a screen sets it during UpdateInput to stop input reaching
				// the screens below it.
				CancelFocus = false;

				// Toggling the console ends the frame early, so no screen gets input or PostUpdate
				// on that frame. CancelConsole is never reset here.
				if (Input.KeyPressed(Configuration.KEY_CONSOLE) && !CancelConsole)	// If pressing console key & not canceling
				{
					console = !console;							// Switch console state
					base.Update(gameTime);
					return;
				}
				else
				{
					if (console)								// If console is opened and focused
					{
						Console.UpdateInput();						// Update console input
						if (tracescr)							// If tracing screen states
						{
							tracescrstr += string.Format(				// Add input receiver
								"\nInput: ManagerConsole"
							);
						}
					}
					else									// Otherwise, if console is hidden
					{
						// Topmost screen first; focus passes down until a screen cancels it or
						// does not allow focus through.
						for (int i = Screens.Count - 1; i >= 0; i--)			// For each screen "backwards"
						{
							Screen screen = Screens[i];					// Get the screen
							if (screen.Showing && screen.CanFocus)			// If it's visible and can receive focus
							{
								screen.UpdateInput(gameTime);			// Update the screen's input
								
								if (tracescr)					// If tracing screen states
								{
									tracescrstr += string.Format(		// Add input receiver
										"\nInput: {0}",
										screen.GetType().ToString().Replace("Telrerex.Game.", "").Replace("Screens.", "")
									);
								}
								
								if (CancelFocus) break;				// If cancel the focus of input-handling screens
								if (!screen.AllowsFocusThrough) break;	// If screen doesn't allow focus to be passed to the following screens, break the for loop
							}
						}
					}
				}
			}

			// PostUpdate runs for every loaded, updating screen whether or not it had focus, in
			// bottom-to-top order.
			foreach (Screen screen in Screens)						// For each screen
				if (screen.Loaded && screen.Updating)					// If it's loaded and can perform post update
					screen.PostUpdate(gameTime);					// Perform the post update

			base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
			if (!draw) return;								// If it's not allowed to draw yet, return
			Globals.Framecount++;								// Increment framecount

			// Pre-draws run before the back buffer is selected, so they are free to render to
			// their own targets.
			if (console)									// If console is visible
				Console.PreDraw();							// Pre-draw console

			foreach (Screen screen in Screens)						// For each screen
				if (screen.Loaded && screen.Showing)					// If it's loaded and is visible
					screen.PreDraw(gameTime);						// Pre-Draw the screen

			// Pre-draws may have left another render target set.
			GraphicsDevice.SetRenderTarget(null);						// Reset the rendering target to the back buffer
			GraphicsDevice.Clear(Color.Transparent);					// Clear the back buffer

			// Drawn in list order, so later screens cover earlier ones; the loading screen,
			// console and debug text go on top.
			foreach (Screen screen in Screens)						// For each screen
				if (screen.Loaded && screen.Showing)					// If it's loaded and is visible
					screen.Draw(gameTime);						// Draw the screen

			base.Draw(gameTime);

			if (loading)
			{
				Loading.Draw();
			}

			if (console)
			{
				Console.Draw();
			}

			if (tracescr || framerate)								// If debug tracing is on or framerate is on
			{
				// Draw debug info on top
				Batch.Begin();

				if (tracescr)								// If tracing
				{
					// Draw the trace shadow
					Batch.DrawString(
						Program.fontConsolas,
						tracescrstr,
						new Vector2(21, 21),
						Color.Black
					);

					// Buffer the trace
					Batch.DrawString(
						Program.fontConsolas,
						tracescrstr,
						new Vector2(20, 20),
						Color.White
					);
				}

				if (framerate)								// If framerate
				{
					// Buffer the framerate
					Batch.DrawString(
						Program.fontConsolas,
						Globals.Framerate.ToString(),
						new Vector2(10, 10),
						Color.White
					);
				}
				
				Batch.End();
			}
		}

		#region Screen Methods
		/// <summary>
		/// Adds the screen at the top of the stack and loads it immediately once the manager is
		/// initialized.
		/// </summary>
		public void AddScreen(Screen screen, ScreenState state = ScreenState.Active)
		{
			screen.Manager = this;								// Set screen's manager

			screen.State = state;								// Update screen's visibility state
			this.Screens.Add(screen);							// Add it to the manager's list

			if (initialized) screen.LoadContent();					// If initialized already, load the screen's content
		}
		/// <summary>
		/// Also removed from the pending update list, so it is not updated later in the same frame.
		/// </summary>
		public void RemoveScreen(Screen screen)
		{
			if (screen == null) return;							// If screen DNE, return

			if (initialized && screen.Loaded) screen.UnloadContent();			// If content loaded, unload content

			this.Screens.Remove(screen);							// Remove the screen from the manager's list
			this.ScreensToUpdate.Remove(screen);						// Remove the screen from the manager's update list
		}

		public int FindScreen(Screen screen)
		{
			return this.Screens.IndexOf(screen);						// Return index of found screen
		}
		
		/// <summary>
		/// Follows the same top-down walk as the input loop in Update, but it ignores CancelFocus
		/// and the console.
		/// </summary>
		public bool CanFocus(Screen screen)
		{
			for (int i = this.Screens.Count - 1; i >= 0; i--)				// For each screen "backwards"
			{
				Screen s = this.Screens[i];							// Get the screen
				if (s.Showing && s.CanFocus)						// If it's visible and can receive focus
				{
					if (screen == s) return true;					// If the screens are identical, return true
					else if (!s.AllowsFocusThrough) break;			// If screen doesn't allow focus to be passed to the following screens, break the for loop
				}
			}
			return false;
		}
		#endregion

		#region Move Screen Methods
		/// <summary>
		/// Example: with [A, B, C], moving A after B removes A to give [B, C], finds B at 0 and
		/// inserts at 1, giving [B, A, C].
		/// </summary>
		public bool MoveScreenToAfter(Screen screenToMove, Screen screenInQuestion)
		{
			int i1 = FindScreen(screenToMove);
			int i2 = FindScreen(screenInQuestion);

			if (i1 < 0) { Console.Write(String.Format("Manager tried to move {0} to after {1}, but {0} does not exist on the Screen stack!", screenToMove, screenInQuestion), ManagerConsole.COLOR_ERROR); return false; }
			if (i2 < 0) { Console.Write(String.Format("Manager tried to move {0} to after {1}, but {1} does not exist on the Screen stack!", screenToMove, screenInQuestion), ManagerConsole.COLOR_ERROR); return false; }
			if (i2 < i1) { Console.Write(String.Format("Manager tried to move {0} to after {1}, but {0} is already after {1}!", screenToMove, screenInQuestion), ManagerConsole.COLOR_ERROR); return false; }

			this.Screens.Remove(screenToMove);
			i2 = FindScreen(screenInQuestion);
			this.Screens.Insert(i2 + (i2 > this.Screens.Count ? 0 : 1), screenToMove);

			return true;
		}
		/// <summary>
		/// Example: with [A, B, C], moving C before A removes C to give [A, B], finds A at 0 and
		/// inserts there, giving [C, A, B].
		/// </summary>
		public bool MoveScreenToBefore(Screen screenToMove, Screen screenInQuestion)
		{
			int i1 = FindScreen(screenToMove);
			int i2 = FindScreen(screenInQuestion);

			if (i1 < 0) { Console.Write(String.Format("Manager tried to move {0} to before {1}, but {0} does not exist on the Screen stack!", screenToMove, screenInQuestion), ManagerConsole.COLOR_ERROR); return false; }
			if (i2 < 0) { Console.Write(String.Format("Manager tried to move {0} to before {1}, but {1} does not exist on the Screen stack!", screenToMove, screenInQuestion), ManagerConsole.COLOR_ERROR); return false; }
			if (i2 > i1) { Console.Write(String.Format("Manager tried to move {0} to before {1}, but {0} is already before {1}!", screenToMove, screenInQuestion), ManagerConsole.COLOR_ERROR); return false; }

			this.Screens.Remove(screenToMove);
			i2 = FindScreen(screenInQuestion);
			this.Screens.Insert(i2, screenToMove);

			return true;
		}

		public bool MoveScreenToBeginning(Screen screen)
		{
			if (!this.Screens.Contains(screen)) { Console.Write(String.Format("Manager tried to move {0} to the beginning, but {0} does not exist on the Screen stack!", screen), ManagerConsole.COLOR_ERROR); return false; }

			this.Screens.Remove(screen);
			this.Screens.Insert(0, screen);
			return true;
		}
		public bool MoveScreenToEnd(Screen screen)
		{
			if (!this.Screens.Contains(screen)) { Console.Write(String.Format("Manager tried to move {0} to the end, but {0} does not exist on the Screen stack!", screen), ManagerConsole.COLOR_ERROR); return false; }

			this.Screens.Remove(screen);
			this.Screens.Insert(this.Screens.Count, screen);
			return true;
		}
		#endregion

		#region Console & Loading Methods
		public void ShowConsole() { this.console = true; }
		public void HideConsole() { this.console = false; }
		public void ShowLoading() { this.loading = true; }
		public void HideLoading() { this.loading = false; }
		#endregion

		#region Confirm & Alert Screen Methods
		public ScreenConfirm ShowConfirm(string title, string message, Action onConfirm = null, Action onCancel = null)
		{
			ScreenConfirm screen = new ScreenConfirm(title, message, true)
			{
				OnConfirm = onConfirm,
				OnCancel = onCancel
			};
			this.AddScreen(screen);
			return screen;
		}
		public ScreenConfirm ShowAlert(string title, string message, Action onConfirm = null)
		{
			ScreenConfirm screen = new ScreenConfirm(title, message, false)
			{
				OnConfirm = onConfirm
			};
			this.AddScreen(screen);
			return screen;
		}
		#endregion

		/// <summary>
		/// With an ip argument, stores the connect details and opens the multiplayer screen on top.
		/// A missing pass falls back to the config, and a missing or unparsable port falls back to
		/// the configured port.
		/// </summary>
		private void ProcessStart()
		{
			if (Program.args["ip"] != null)
			{
				this.lastConnectValid = true;
				this.lastConnectIP = Program.args["ip"];
				this.lastConnectPass = (Program.args["pass"] != null ? Program.args["pass"] : Configuration.serverPass);

				if (Program.args["port"] == null || !Int32.TryParse(Program.args["port"], out this.lastConnectPort))
				{
					this.lastConnectPort = Configuration.serverPort;
				}

				this.AddScreen(new ScreenMultiplayer());
			}
		}
	}
}
