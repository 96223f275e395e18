using System;
using System.Threading;

using Telrerex.Engine.Interface;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Telrerex.Engine.Variables;

namespace Telrerex.Game.Core {
	
	/// <summary>
	/// Manages the host of the game.
	/// </summary>
	public class ManagerHost {

        // The manager
        private Manager manager;
        
        // The tunnel thread
		private Thread thread;
        
        // Stop the thread
		private bool interrupt = false;
        
		/// <summary>
        /// Initializes a new server host.
        /// </summary>
		/// <param name="manager">The manager this host has to support.</param>
		public ManagerHost( Manager manager ) {
			this.manager = manager;
			
			thread = new Thread( this.HostUpdate );
            
            // HOST parse commands
            
            manager.Console.AddFunction( null, "host", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                
            }, "Shows info about the host process.", "host", false, true );
            
            manager.Console.AddFunction( null, "host.config", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
            }, "Gets or sets configuration properties for this host.", "host.config [property] [value]", false, true );
            
            manager.Console.AddFunction( null, "host.start", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                StartHosting();
            }, "Starts a new local host.", "host.start", false, true );
            
            manager.Console.AddFunction( null, "host.stop", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
            	StopHosting();
            }, "Stops the current local host.", "host.stop", false, true );
		}

        /// <summary>
        /// Starts the host (if not already started).
        /// </summary>
		public void StartHosting()
		{
			// We have to check to see if the thread is technically complete
			if (!thread.IsAlive) {
                // Always reset interrupt
                interrupt = false;

                // INSTANTIATE THE NEW THREAD
				thread = new Thread(this.HostUpdate);
                // System thread names must be unique (with the exception of Main: index 0)
                thread.Name = "Telrerex.Engine.HostCradle";
                thread.Start();
			} else {
                manager.Console.Write("The host is already running.", ManagerConsole.COLOR_ERROR);
			}
		}

        /// <summary>
        /// Stops the host (if not already stopped).
        /// </summary>
        /// <param name="exception">Whether or not to throw console write exceptions if the client is already stopped.</param>
		public void StopHosting( bool exception = true )
		{
			// We have to check to see if the thread is technically complete
			if (thread.IsAlive) {
				interrupt = true;
			} else {
                if (exception) {
                    manager.Console.Write("The host is already stopped.", ManagerConsole.COLOR_ERROR);
                }
			}
		}

        /// <summary>
        /// The update occuring within the thread.
        /// </summary>
		private void HostUpdate()
		{
			if ( interrupt )
			{
				manager.Console.Write( "Testing stuff out" );
			}
		}
		
	}
	
}
