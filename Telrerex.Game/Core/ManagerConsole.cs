/*
 * Runs an in-game text console. It keeps a table of named command handlers and reads keystrokes
 * each frame into an editable input line, with a blinking caret, key repeat and a command history;
 * on Enter it parses the line into a ConsoleCommand and runs the matching handler. Output is
 * stored as one label per wrapped line, newest first. Scroll chooses which of those lines fit
 * above the input box and marks the view dirty, and PreDraw then renders only those lines into a
 * cached texture that Draw paints each frame. Reset sizes the boxes, measures the caret step and
 * lays out text written earlier, so until it runs the caret step is zero and earlier output is not
 * placed. Other managers and screens register commands through AddFunction, and
 * TraverseObjectWithCommand lets a handler list or set an object's public fields from the argument
 * text.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Telrerex.Engine.Interface;
using Telrerex.Engine.Variables;

namespace Telrerex.Game.Core
{

    /// <summary>
    /// Manages the console of the game.
    /// </summary>
    public class ManagerConsole
    {
        #region Constants

        /// <summary>
        /// Longest input line accepted; characters typed beyond it are dropped.
        /// </summary>
        public const int INPUT_CHAR_LIMIT = 300;
        /// <summary>
        /// Time the caret spends in each of its two states, in the units of Globals.Delta, before
        /// UpdateInput swaps it between "|" and a space.
        /// </summary>
        public const float CARET_BLINK_TIME = 0.2f;
        /// <summary>
        /// Delay after the first action of a held Left, Right or Delete key before it starts
        /// repeating; caretDisloc starts at this value and counts down by Globals.Delta.
        /// </summary>
        public const float CARET_DISLOC_TIME = 0.5f;
        /// <summary>
        /// Interval between repeats once a held key's delay has run out; caretDisloc is reloaded
        /// with it each time a repeat fires.
        /// </summary>
        public const float CARET_DISLOC_FACTOR = 0.028571429f;

        /// <summary>
        /// Output colours chosen per message by severity; COLOR_COMMAND is also the default for
        /// Write and the tint for the cached output texture.
        /// </summary>
        public static Color COLOR_COMMAND = Color.White;
        public static Color COLOR_ERROR = Color.OrangeRed;
        public static Color COLOR_WARN = Color.Yellow;
        public static Color COLOR_NORMAL = Color.LightSlateGray;
        public static Color COLOR_DEBUG = Color.Gray;
        public static Color COLOR_TRACE = Color.DarkGreen;

        #endregion

        /// <summary>
        /// Handlers keyed by the full lowercase first word of a line, dots included, such as
        /// "console.history.clear"; keys must be lowercase to be reachable, because ConsoleCommand
        /// lowercases that word.
        /// </summary>
        private Dictionary<string, ConsoleFunction> consoleFunctions = new Dictionary<string, ConsoleFunction>();
        /// <summary>
        /// Keys whose handler also receives every "key.something" line; see the routing in
        /// RunCommand and ParseCommand.
        /// </summary>
        private HashSet<string> consoleMajors = new HashSet<string>();

        #region Output Properties/Variables

        private Box boxOutput;
        /// <summary>
        /// One label per wrapped output line, with the newest at index 0 because Write inserts at
        /// the front.
        /// </summary>
        private List<Label> labelsOutput = new List<Label>();
        /// <summary>
        /// Half-open range [start, end) of labelsOutput that Scroll found room for; only these
        /// labels are drawn.
        /// </summary>
        private int outputLimitStart = 0;
        private int outputLimitEnd = 0;

        #endregion

        #region Input Properties/Variables

        private Box boxInput;
        private Label labelInput;
        private Label labelInputCaret;

        private int caretPosition = 0;
        /// <summary>
        /// caretSize is the pixel width of one space and caretOffset is minus half of it, both set
        /// by Reset; until Reset runs, both are 0.
        /// </summary>
        private float caretSize = 0;
        private float caretOffset = 0;
        private float caretTime = 0;
        /// <summary>
        /// caretDisloc counts down the key-repeat delay for Left, Right and Delete.
        /// </summary>
        private float caretDisloc = CARET_DISLOC_TIME;

        /// <summary>
        /// Position in commandHistory that Up and Down browse; a value equal to
        /// commandHistory.Count stands for a fresh, empty line.
        /// </summary>
        private int commandHistoryIndex = 0;
        private List<string> commandHistory = new List<string>();

        #endregion

        #region Other

        /// <summary>
        /// The unwrapped text being edited; labelInput shows only a wrapped copy of it.
        /// </summary>
        private string commandCurrent = "";
        private string caretChar = "|";

        /// <summary>
        /// Cached texture of the visible output lines, rebuilt by PreDraw only while
        /// previousRenderNeeded is set, which Scroll does.
        /// </summary>
        private Texture2D previousRender;
        private bool previousRenderNeeded = true;

        /// <summary>
        /// The parent manager.
        /// </summary>
        public Manager Manager { get; private set; }

        #endregion

        #region Methods: Initializers

        /// <summary>
        /// Initializes a new console manager for a specific manager instance.
        /// </summary>
        /// <param name="manager">The manager this console manager will be internally assiocated with.</param>
        public ManagerConsole( Manager manager )
        {
            this.Manager = manager;

            // These sizes are provisional; Reset moves the input box to the bottom of the display
            // and sizes the output box to the space above it.
            boxInput = new Box( Globals.TextureBlank, Vector2.Zero, Manager.DisplayWidth, 33, Color.Black * 0.9f );
            boxOutput = new Box( Globals.TextureBlank, Vector2.Zero, boxInput.Width, 10, Color.Black * 0.8f );

            labelInput = new Label( Program.fontConsolas, "" ) { Position = new Vector2( boxInput.Left + 10, 0 ), Color = Color.White };
            labelInputCaret = new Label( Program.fontConsolas, "|" ) { Position = labelInput.Position, Color = labelInput.Color };

            // CONSOLE COMMANDS -------------------------

            // EXIT/QUIT parse commands

            AddFunction( null, "help", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                // With no argument, help prints nothing. The raw argument text is the lookup key,
                // so it must match a registered key exactly, including case.
                if ( command.HasArguments )
                {
                    if ( consoleFunctions.ContainsKey( command.Arguments ) )
                    {
                        ConsoleFunction func = consoleFunctions[ command.Arguments ];
                        Write( "Description: " + func.Description, ManagerConsole.COLOR_NORMAL );
                        Write( "Syntax: " + func.Syntax, ManagerConsole.COLOR_DEBUG );
                    }
                    else
                    {
                        Write( "No such command exists.", ManagerConsole.COLOR_ERROR );
                    }
                }
            }, "Shows the description of a command.", "help [command]", false, true );

            AddFunction( null, "list", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                string list = "";

                // Entries come in dictionary enumeration order, not sorted; each gets a leading
                // newline, and the final Trim removes the first one.
                foreach ( KeyValuePair<string, ConsoleFunction> pair in consoleFunctions )
                {
                    if ( pair.Value.ShowOnList )
                    {
                        list += "\n" + pair.Key;            
                    }
                }

                Write( list.Trim(), ManagerConsole.COLOR_NORMAL );
            }, "Lists all commands available.", "list", false, true );

            AddFunction( null, "quit", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                Manager.Exit();
            }, "Exits the game.", "quit", false, true );

            AddFunction( null, "exit", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                Manager.Exit();
            }, "Exits the game.", "exit", false, true );

            // CLEAR parse commands

            AddFunction( null, "clear", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                ClearOutput();
            }, "Clears the console.", "clear", false, true );

            // VERSION parse commands

            AddFunction( null, "version", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                Write( String.Format( "Version {0} Build {1}", Constants.Version, Constants.Build ), ManagerConsole.COLOR_NORMAL );
            }, "Shows the game version.", "version", false, true );
            
            // CONSOLE.HISTORY parse commands
            
            AddFunction( null, "console.history", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                string history = "History list:\n";
                
                // Entries print oldest first, in the order they were entered.
                foreach (string previousCommand in commandHistory) {
                    history += "\n" + previousCommand;
                }
                
                Write( history, ManagerConsole.COLOR_NORMAL );
            }, "Lists all commands sent by the client.", "console.history", false, true );
            
            AddFunction( null, "console.history.clear", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                ClearHistory();
                Write( "Console command history cleared.", ManagerConsole.COLOR_NORMAL );
            }, "Clears the list of all commands sent by the client.", "console.history.clear", false, true );

            // -------------

            Write( String.Format( "Telrerex v{0} build {1}\n", Constants.Version, Constants.Build ), ManagerConsole.COLOR_COMMAND );
        }

        #endregion

        #region Methods: Reloading

        /// <summary>
        /// Reloads the console manager and the relative properties of the internal elements.
        /// </summary>
        public void Reset()
        {

            // Input box settings

            boxInput.Bottom = Manager.DisplayHeight;
            boxInput.Width = Manager.DisplayWidth;

            boxOutput.Width = boxInput.Width;
            // Because the output height changes here, Reset re-runs Scroll at the current position
            // afterwards, so lines written earlier, such as the startup banner, get laid out at
            // the real height.
            boxOutput.Height = boxInput.Top - 1;

            labelInput.Top = boxInput.Top + 13;

            caretSize = Program.fontConsolas.MeasureString( " " ).X;
            // Shifting the "|" half a character left puts it between characters: with caretSize 7
            // and caretPosition 3, the caret sits at labelInput.Left + 21 - 3.5.
            caretOffset = -( caretSize / 2 );

            // Output box settings

            Scroll( outputLimitStart );

            // Finalize

            UpdateCaret();
        }

        #endregion

        #region Methods: Updating

        /// <summary>
        /// Updates the input of the console manager.
        /// </summary>
        public void UpdateInput()
        {
            // Escape closes the console and skips the rest of this frame's input handling, so
            // nothing typed in the same frame reaches the line.
            if ( Manager.Input.KeyPressed( Keys.Escape ) )
            {
                Manager.HideConsole();
                return;
            }

            // The caret must behave in the following ways:
            // LEFT/RIGHT (ARROW KEY) : Disloc = Disloc - reset : Move the caret
            // UP/DOWN (ARROW KEY) : Command history instead of caret move
            // DELETE : Disloc = Disloc - reset : Remove a character forwards.
            // BACKSPACE : Remove a character back.
            // ENTER : Calls command

            caretTime += Globals.Delta;

            // Each time caretTime passes CARET_BLINK_TIME the caret swaps state; ResetCaret
            // restarts this cycle in the visible state whenever the line is edited.
            if ( caretTime >= CARET_BLINK_TIME )
            {
                caretTime = 0;

                if ( caretChar == "|" )
                {
                    caretChar = " ";
                }
                else
                {
                    caretChar = "|";
                }

                UpdateCaret();
            }

            // Scroll

            if ( Manager.Input.ScrollWheel != 0 )
            {
                // Index 0 is the newest line, so a positive wheel value lowers outputLimitStart
                // toward newer text, and a negative value raises it while older lines remain past
                // outputLimitEnd; it moves one line per frame regardless of wheel distance.
                if ( Manager.Input.ScrollWheel > 0 && outputLimitStart > 0 )
                {
                    Scroll( outputLimitStart - 1 );
                }
                else if ( Manager.Input.ScrollWheel < 0 && outputLimitEnd < labelsOutput.Count )
                {
                    Scroll( outputLimitStart + 1 );
                }
            }

            // Execution

            string typed = Manager.Input.TypedText;
            // Edits go to this local copy; it is stored back to commandCurrent only at the end,
            // and only the branches that fall through reach that store.
            string command = commandCurrent;

            // A held arrow key or Delete acts on the frame when caretDisloc still equals
            // CARET_DISLOC_TIME, and again each time the countdown reaches 0, then waits
            // CARET_DISLOC_FACTOR between repeats.
            bool arrowMove = ( caretDisloc == CARET_DISLOC_TIME || caretDisloc <= 0 );

            // Up walks back through history and wraps from index 0 to Count, the empty line: with
            // history ["a","b"] and index 2, Up gives "b", then "a", then an empty line, then "b"
            // again.
            if ( Manager.Input.KeyPressed( Keys.Up ) && commandHistory.Count > 0 )
            {
                commandHistoryIndex--;

                if ( commandHistoryIndex < 0 )
                {
                    commandHistoryIndex = commandHistory.Count;
                }

                if ( commandHistoryIndex == commandHistory.Count ) {
                    command = "";
                } else if ( commandHistory.Count != 0 ) {
                    command = commandHistory[ commandHistoryIndex ];
                }
                
                caretPosition = command.Length;

                ResetCaret();
            }
            else if ( Manager.Input.KeyPressed( Keys.Down ) )
            {
                // Down walks forward and wraps from past Count back to 0; with an empty history it
                // stays on the empty line, because index 0 equals Count.
                commandHistoryIndex++;

                if ( commandHistoryIndex > commandHistory.Count )
                {
                    commandHistoryIndex = 0;
                }

                if ( commandHistoryIndex == commandHistory.Count ) {
                    command = "";
                } else if ( commandHistory.Count != 0 ) {
                    command = commandHistory[ commandHistoryIndex ];
                }
                
                caretPosition = command.Length;

                ResetCaret();
            }
            else if ( Manager.Input.KeyDown( Keys.Left ) )
            {
                if ( arrowMove )
                {
                    // Once the initial delay is used up, the shorter repeat interval is reloaded
                    // before the move.
                    if ( caretDisloc <= 0 ) {
                        caretDisloc = CARET_DISLOC_FACTOR;
                    }

                    caretPosition = Math.Max( 0, caretPosition - 1 );

                    ResetCaret();
                }

                // The countdown runs on every frame the key is held, whether or not the caret
                // moved.
                caretDisloc = Math.Max( 0, caretDisloc - Globals.Delta );
            }
            else if ( Manager.Input.KeyDown( Keys.Right ) )
            {
                if ( arrowMove )
                {
                    if ( caretDisloc <= 0 ) {
                        caretDisloc = CARET_DISLOC_FACTOR;
                    }

                    // The caret may sit one past the last character, which is where typed text is
                    // appended.
                    caretPosition = Math.Min( command.Length, caretPosition + 1 );

                    ResetCaret();
                }

                caretDisloc = Math.Max( 0, caretDisloc - Globals.Delta );
            }
            else if ( Manager.Input.KeyDown( Keys.Delete ) )
            {
                if ( arrowMove )
                {
                    if ( caretDisloc <= 0 ) {
                        caretDisloc = CARET_DISLOC_FACTOR;
                    }
                    
                    // Delete removes the character after the caret and does nothing at the end of
                    // the line; the caret does not move.
                    if ( caretPosition < command.Length ) {
                        command = command.Remove( caretPosition, 1 );
                    }
                    
                    ResetCaret();
                }

                caretDisloc = Math.Max( 0, caretDisloc - Globals.Delta );
            }
            else if ( Manager.Input.KeyPressed( Keys.Left, Keys.Right, Keys.Delete ) )
            {
                caretDisloc = CARET_DISLOC_TIME;
            }
            
            // Command Entering
            else if ( Manager.Input.KeyPressed( Keys.Enter ) ) {

                // Blank lines are neither stored nor run, and they leave the input as it is.
                command = command.Trim();

                if ( command.Length > 0 ) {
                    // After a command, the history index points at the fresh line, so the next Up
                    // recalls this command.
                    commandHistory.Add( command );
                    commandHistoryIndex = commandHistory.Count;

                    // ParseCommand reads commandCurrent rather than this local copy, which holds
                    // the same text here, and clears the input line when done.
                    ParseCommand();
                }

                // Returning skips the label update below, which would otherwise put the text back
                // after ParseCommand cleared it.
                return;
            }
            else if ( typed != "" )
            {
                foreach (char key in typed)
				{
					// Backspace arrives as character 8 in the typed text; it deletes the character
					// before the caret and is handled even when the line is full.
					if (key == (char)8) //backspace
					{
						if (caretPosition > 0)
						{
							command = command.Remove(caretPosition - 1, 1);
							caretPosition--;
						}
						continue;
					}
					
					// At INPUT_CHAR_LIMIT, further characters are dropped, although later
					// backspaces in the same batch still apply.
					if ( command.Length >= INPUT_CHAR_LIMIT ) {
						continue;
					}
					
					// Newline, tab, carriage return, backspace and backslash characters are
					// stripped, so val is either the single typed character or empty.
					string val = key.ToString().Replace("\n", "").Replace("\t", "").Replace("\r", "").Replace( ((char)8).ToString(), "" ).Replace( '\\'.ToString(), "" );
					command = command.Insert(caretPosition, val);
					caretPosition += val.Length;
					
					if ( command.Length > INPUT_CHAR_LIMIT ) {
						command = command.Substring( 0, INPUT_CHAR_LIMIT );
						caretPosition = command.Length;
					}
				}
            }
            else
            {
                // With no recognised key, the frame ends here and the label is not rewrapped;
                // scrolling and blinking above have still run.
                return;
            }

            // The wrap width leaves the same margin on the right as labelInput.Left gives on the
            // left.
            labelInput.Text = Label.Wrap( labelInput.Font, command, (int) ( boxInput.Width - labelInput.Left * 2 ), Label.WrapType.NoWriteOver, true, false );
            commandCurrent = command;

            // Any edit or caret move shows the caret solid at its new position.
            ResetCaret();
        }

        #endregion

        #region Methods: Prerendering/Drawing

        /// <summary>
        /// Prerenders the console manager ahead of need.
        /// </summary>
        public void PreDraw()
        {
            // The cached texture is rebuilt only after Scroll has changed what is visible; other
            // frames reuse it.
            if ( !previousRenderNeeded )
            {
                return;
            }

            // A new render target is created on each rebuild, sized to the output box; the
            // previous one is disposed below once it is replaced.
            RenderTarget2D renderTarget = new RenderTarget2D( Manager.GraphicsDevice, (int)boxOutput.Width, (int)boxOutput.Height );
            
            // The current targets are saved and restored, so drawing after PreDraw goes where it
            // went before.
            var oldTargets = Manager.GraphicsDevice.GetRenderTargets();
            Manager.GraphicsDevice.SetRenderTarget(renderTarget);
            Manager.GraphicsDevice.Clear( Color.Transparent );

            Manager.Batch.Begin();
            // Only the range chosen by Scroll is drawn, and each label already carries the
            // position Scroll gave it.
            for ( int i = outputLimitStart; i < outputLimitEnd; i++ )
            {
                labelsOutput[ i ].Draw( Manager.Batch );
            }
            Manager.Batch.End();

            Manager.GraphicsDevice.SetRenderTargets( oldTargets );

            if ( previousRender != null ) previousRender.Dispose();
            previousRender = renderTarget;
            previousRenderNeeded = false;
        }

        /// <summary>
        /// Draws the console manager.
        /// </summary>
        public void Draw()
        {
            Manager.Batch.Begin();
            // The boxes are drawn first, so text and caret land on top of their translucent
            // backgrounds.
            boxInput.Draw( Manager.Batch );
            boxOutput.Draw( Manager.Batch );
            // This second draw of boxOutput paints the cached output texture, tinted with
            // COLOR_COMMAND, over the box background.
            boxOutput.Draw( Manager.Batch, previousRender, ManagerConsole.COLOR_COMMAND );
            labelInput.Draw( Manager.Batch );
            labelInputCaret.Draw( Manager.Batch );
            Manager.Batch.End();
        }

        #endregion

        #region Methods: General use

        /// <summary>
        /// Writes text with the console manager.
        /// </summary>
        /// <param name="message">The message to write.</param>
        /// <param name="color">The color of the text.</param>
        public void Write( string message, Color? color = null )
        {
            // Lines wrap 20 pixels narrower than the output box, which matches the 10-pixel indent
            // Scroll gives each label.
            float boxSize = boxOutput.Width - 20;
            
            // Wrapped text is split into one label per line so that Scroll can stack and window
            // the lines individually.
            string[] lines = Label.Wrap( Program.fontConsolas, message, boxSize, Label.WrapType.CutOff, true, false ).Split( new char[] { '\n' } );
            
            for (int i = 0; i < lines.Length; i++) {
                Label label = new Label( Program.fontConsolas, lines[i] ) { Color = ( color ?? ManagerConsole.COLOR_COMMAND ) };
                // Inserting each line at 0 keeps newest-first order: "a\nb" yields ["b","a", ...],
                // and Scroll puts "b" at the bottom with "a" above it.
                labelsOutput.Insert( 0, label );
            }
            
            // Scroll with no argument returns the view to the newest output on every write.
            Scroll();
        }

        /// <summary>
        /// Adds a function to the console manager.
        /// </summary>
        /// <param name="key">The function key to map this function to.</param>
        /// <param name="function">The function to execute when this console command is run.</param>
        public void AddFunction( Screen parent, string key, System.Action<ConsoleCommand, ConsoleFunction> function, string description = "", string syntax = "", bool major = false, bool list = true) {
            // Dictionary.Add throws ArgumentException if the key is already registered, so each
            // key can be added only once until it is removed.
            consoleFunctions.Add( key, new ConsoleFunction( function, description, syntax, list ) );
            // A true major makes lines beginning with "key." route to this handler as well.
            if (major) consoleMajors.Add( key );
            // Passing a Screen records the key there, so the screen's RemoveConsoleFunctions can
            // unregister it when the screen unloads.
            if ( parent != null ) {
                parent.AddConsoleFunction( key );
            }
        }

        /// <summary>
        /// Removes a previously addded function to the console manager.
        /// </summary>
        /// <param name="key">The function key to unmap.</param>
        public void RemoveFunction( Screen parent, string key ) {
            // Removing an unknown key does nothing, because Dictionary.Remove simply returns
            // false.
            consoleFunctions.Remove( key );
            if ( consoleMajors.Contains( key ) ) {
                consoleMajors.Remove( key );
            }
            // The screen's own list must shrink here: Screen.RemoveConsoleFunctions loops until
            // that list is empty, calling this method with its first entry each time.
            if ( parent != null ) {
                parent.RemoveConsoleFunction( key );
            }
        }
        
        /// <summary>
        /// Lists or sets the public fields of parent by reflection: no arguments lists every
        /// non-readonly field, one name prints that field, and a name followed by a value assigns
        /// it. Field names match ignoring case.
        /// </summary>
        public void TraverseObjectWithCommand(ConsoleCommand command, object parent, bool mask = true) {
        	// Get all properities of the object.
			System.Reflection.FieldInfo[] props = parent.GetType().GetFields();
			
			// Did we pass in no arguments or something that is not a command?
			if ( command == null || !command.HasArguments ) {
				// Show all
				string lines = "";
				foreach ( System.Reflection.FieldInfo prop in props ) {
					// Readonly fields are left out of the listing.
					if ( !prop.IsInitOnly ) {
						string name = prop.Name;
						object value = prop.GetValue( parent );
						
						// With mask on, any field whose name contains "password" shows as eight
						// asterisks when non-empty, or as nothing when empty, which hides its
						// length.
						if ( name.ToLower().Contains( "password" ) & mask) {
							value = new string('*', value.ToString().Length > 0 ? 8 : 0);
						}
						
						lines += String.Format( "{0} = {1}\n", name, value );
					}
				}
				
				Write( lines.Trim(), ManagerConsole.COLOR_NORMAL );
			} else {
				// SplitArguments splits in two, so everything after the field name, spaces
				// included, becomes the value: "serverName My Server" gives ["serverName", "My
				// Server"].
				string[] arguments = command.SplitArguments();
				
				if ( arguments.Length == 0 ) {
					return;
				}
				
				string propName = arguments[ 0 ];
				
				System.Reflection.FieldInfo prop = Array.Find( props, field => field.Name.Equals( propName, StringComparison.OrdinalIgnoreCase ) );
				if ( prop == null ) {
					Write( String.Format( "\"{0}\" does not exist.", propName ), ManagerConsole.COLOR_ERROR );
					return;
				}
				
				if ( arguments.Length == 1 ) {
					// Show specific
					Write( String.Format( "{0}", prop.GetValue( parent ) ), ManagerConsole.COLOR_NORMAL );
				} else {
					// Set specific
					
					try {
						object propValue = arguments[ 1 ];
						
						// Enums parse by name ignoring case; bool treats "1" or "true" in any case
						// as true and any other text as false; other types go through
						// Convert.ChangeType from the string, for example "7777" to an int.
						if ( prop.FieldType.IsEnum ) {
							propValue = Enum.Parse(prop.FieldType, arguments[ 1 ], true);
						} else if (prop.FieldType == typeof(bool)) {
							propValue = ( arguments[ 1 ] == "1" || arguments[ 1 ].ToLower() == "true" );
						}
						
						prop.SetValue( parent, Convert.ChangeType( propValue, prop.FieldType ) );
						// The value is read back after setting, so the output shows what was
						// actually stored.
						Write( String.Format( "{0} is now: {1}", prop.Name, prop.GetValue( parent ) ), ManagerConsole.COLOR_NORMAL );
					} catch ( System.Exception e ) {
						// Maybe the reflection failed
						Write( String.Format( "Could not change value of {0}.", prop.Name ), ManagerConsole.COLOR_ERROR );
						// A parse or conversion failure leaves the field unchanged and prints the
						// exception message beneath the error line.
						Write( String.Format( "{0}", e.Message ), ManagerConsole.COLOR_DEBUG );
					}
				}
			}
        }

        #endregion

        #region Methods: Executing/parsing

        /// <summary>
        /// Scrolls the output.
        /// </summary>
        /// <param name="start">The start index to make start from.</param>
        private void Scroll( int start = 0 )
        {
            // Reset the output view positions
            int height = 6;

            int i;
            Label label;
            // Labels stack upward from the bottom of the output box, starting 6 pixels up, each
            // taking its height plus 4, until the next one would pass boxOutput.Height - 20. With
            // a 200-pixel box and 16-pixel labels the limit is 180, so eight labels fit and the
            // last is placed at height 166.
            for ( i = start; i < labelsOutput.Count; i++ )
            {
                label = labelsOutput[ i ];
                if ( height + label.Height > boxOutput.Height - 20 )
                {
                    break;
                }

                height += (int)label.Height + 4;
                label.Position = new Vector2( boxOutput.Left + 10, boxOutput.Bottom - height );
            }

            outputLimitStart = start;
            // outputLimitEnd is the first index that did not fit, or Count if all did; the flag
            // makes PreDraw rebuild the cached texture.
            outputLimitEnd = i;

            previousRenderNeeded = true;
        }
        
        /// <summary>
        /// Updates the caret of the console manager.
        /// </summary>
        private void UpdateCaret()
        {
            labelInputCaret.Text = caretChar;
            // Every character is taken to be caretSize wide, as in a fixed-width font.
            labelInputCaret.Position = new Vector2( labelInput.Left + ( caretPosition * caretSize ) + caretOffset, labelInput.Top );
        }

        /// <summary>
        /// I honestly don't know why I did this as a function. It reloads the caret.
        /// </summary>
        private void ResetCaret()
        {
            // Forces the caret visible and restarts the blink timer, so it stays solid right after
            // a key press.
            caretChar = "|";
            caretTime = 0;

            UpdateCaret();
        }
        
        /// <summary>
        /// Runs each instruction in order as if it had been typed, echoing it first, without
        /// touching the input line or the history. One try covers the whole loop, so an exception
        /// stops the instructions after it.
        /// </summary>
        public void RunCommand(params string[] instructions) {
			try
			{
				foreach ( string instruction in instructions ) {
					Write( String.Format( "\n> {0}", instruction ), Color.White );
					// An empty or blank instruction makes the ConsoleCommand constructor index an
					// empty split result and throw, which the catch below reports.
					ConsoleCommand command = new ConsoleCommand( instruction );
					// For "console.history.clear" the section is "console" and the first word is
					// the whole "console.history.clear"; only if "console" were a major key would
					// that handler run instead.
					string function = ( consoleMajors.Contains( command.Section ) && command.HasSection ? command.Section : command.Command );
					if ( consoleFunctions.ContainsKey( function ) ) {
						consoleFunctions[ function ].Run( command );
					} else {
						Write( String.Format( "\"{0}\" is not a valid command.", command.Command ), ManagerConsole.COLOR_ERROR );
					}
				}
			}
			catch ( Exception e )
			{
				Write( "Error parsing that command (what the hell did you try to do?!)", ManagerConsole.COLOR_ERROR );
				Write( e.ToString(), ManagerConsole.COLOR_DEBUG );
			}
		}

        /// <summary>
        /// Parse the command still held within the input box (called when pressing ENTER by default).
        /// </summary>
        private void ParseCommand( string instruction = "" )
        {
			try
			{
				// An explicit instruction takes priority; otherwise the line being typed is used.
				instruction = instruction.Trim();
				
				if ( instruction.Length == 0 ) {
					instruction = commandCurrent.Trim();	
				}
				
				Write( String.Format( "\n> {0}", instruction ), Color.White );
				
				ConsoleCommand command = new ConsoleCommand( instruction );
				
				string function = ( consoleMajors.Contains( command.Section ) && command.HasSection ? command.Section : command.Command );
				
				if ( consoleFunctions.ContainsKey( function ) ) {
					consoleFunctions[ function ].Run( command );
				} else {
					Write( String.Format( "\"{0}\" is not a valid command.", command.Command ), ManagerConsole.COLOR_ERROR );
				}	
			}
			catch ( Exception e )
			{
				Write( "Error parsing that command (what the hell did you try to do?!)", ManagerConsole.COLOR_ERROR );
				Write( e.ToString(), ManagerConsole.COLOR_DEBUG );
			}
			finally
			{
				// The input line is cleared whether the command succeeded, was unknown or threw.
				ResetCommand();
			}
		}

        /// <summary>
        /// Resets the command in the input box and the caret.
        /// </summary>
        private void ResetCommand()
        {
            labelInput.Text = "";
            commandCurrent = "";

            caretPosition = 0;
            UpdateCaret();
        }

        #endregion
        
        /// <summary>
        /// Clears the history of console commands.
        /// </summary>
        private void ClearHistory() {
            commandHistory.Clear();
            // Index 0 equals the new Count of 0, which is the fresh-line position.
            commandHistoryIndex = 0;
        }
        
        /// <summary>
        /// Clears the output of the console.
        /// </summary>
        private void ClearOutput() {
            labelsOutput.Clear();
            // Scroll recomputes the now empty range and flags a re-render, so the cached texture
            // drops the old lines.
            Scroll( );
        }
    }
}
