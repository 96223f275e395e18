using System;

namespace Telrerex.Game.Core {

	public class ConsoleCommand {
		
		public string Message { get; private set; }
		public string Command { get; private set; }
		public string Arguments { get; private set; }
		public string Section { get; private set; }
		public string Function { get; private set; }
		
		/// <summary>
		/// Whether or not this command has a section.
		/// </summary>
		public bool HasSection { get { return Section != string.Empty; } }
		
		/// <summary>
		/// Whether or not this command has arguments.
		/// </summary>
		public bool HasArguments { get { return Arguments != string.Empty; } }
		
		/// <summary>
		/// Initializes the command.
		/// </summary>
		/// <param name="message">The string message to use to create the command.</param>
		public ConsoleCommand( string message ) {
			// Message must not be null and must hold a non-space character. Otherwise Split yields
			// no entries and reading the first one throws.
			Message = message.Trim();
			
			// Break apart the command from everything else (must have a space between the command and the arguments)
			string[] splitCommandArgs = Message.Split( new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries );
			// Command keeps any section prefix and is lowercased, while Arguments keep their case.
			// For example, "Map.Load Town 3" gives "map.load" and "Town 3".
			Command = splitCommandArgs[ 0 ].Trim().ToLower();
			Arguments = ( splitCommandArgs.Length > 1 ? splitCommandArgs[ 1 ].Trim() : string.Empty );
			
			// Break apart the command into its core parts
			string[] splitCommand = splitCommandArgs[ 0 ].Split( new char[] { '.' }, 2, StringSplitOptions.RemoveEmptyEntries );
			// Only the first dot splits: "a.b.c" gives section "a" and function "b.c". ".help"
			// drops the empty part and has no section.
			if ( splitCommand.Length > 1 ) {
				Section = splitCommand[ 0 ].Trim().ToLower();
				Function = splitCommand[ 1 ].Trim().ToLower();
			} else {
				Section = string.Empty;
				Function = splitCommand[ 0 ].Trim().ToLower();
			}
		}
		
		/// <summary>
		/// Splits the command arguments.
		/// </summary>
		/// <param name="count">The amount to split. If the count is lower than 1, then it returns an array of all the individual arguments.</param>
		/// <param name="splitter">The character that splits the arguments.</param>
		/// <returns>An array of string arguments</returns>
		public string[] SplitArguments( int count = 2, char splitter = ' ' ) {
			if ( HasArguments ) {
				char[] chars = new char[]{ splitter };
				// With count 2, "a b c" gives ["a", "b c"], and the last entry holds the rest
				// unsplit.
				if ( count > 0 ) {
					return Arguments.Split( chars, count, System.StringSplitOptions.RemoveEmptyEntries );
				} else {
					return Arguments.Split( chars, System.StringSplitOptions.RemoveEmptyEntries );
				}
			} else {
				return new string[ 0 ];
			}
		}
		
	}
	
}
