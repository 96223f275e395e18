using System;

namespace Telrerex.Game.Core {
	
	public class ConsoleFunction {

		public Action<ConsoleCommand, ConsoleFunction> Function { get; private set; }
		public string Description = "";
		public string Syntax = "";
		public bool ShowOnList = true;
		
		/// <summary>
		/// Initializes a new console function.
		/// </summary>
		/// <param name="function">The function to execute when this command is run.</param>
		/// <param name="description">A description of this command that will appear with the "help" command.</param>
		/// <param name="syntax">The syntax for this command.</param>
		/// <param name="showOnList">Whether or not to show this command when the "list" command is run.</param>
		public ConsoleFunction( Action<ConsoleCommand, ConsoleFunction> function, string description = "", string syntax = "", bool showOnList = true ) {
			// Function is not checked here, so a null one throws only when Run is called.
			this.Function = function;
			this.Description = description;
			this.Syntax = syntax;
			this.ShowOnList = showOnList;
		}
		
		public void Run( ConsoleCommand command ) {
			// The function receives its own ConsoleFunction, so it can read its Syntax or
			// Description, for example to print usage.
			Function( command, this );
		}
		
	}
	
}
