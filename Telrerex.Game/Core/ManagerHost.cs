using System;
using System.Threading;

using Telrerex.Engine.Interface;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Telrerex.Engine.Variables;
using Telrerex.Engine.Components;
using Telrerex.Engine.Server;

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
        
        // The local server
		private Host host;
        
		/// <summary>
        /// Initializes a new server host.
        /// </summary>
		/// <param name="manager">The manager this host has to support.</param>
		public ManagerHost( Manager manager ) {
			this.manager = manager;
			
			// The thread is created but not started, so the IsAlive checks below work before any
			// host exists. The host field stays null until StartHosting runs.
			thread = new Thread( this.HostUpdate );
            
            // HOST parse commands
            
            manager.Console.AddFunction( null, "host", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                // The thread is alive from Start until host.Exit returns. serverMain is also
                // checked before this reads the world and player fields.
                if ( thread.IsAlive && host.serverMain != null ) {
                    manager.Console.Write( String.Format( "Server name: {0}\nServer port: {1}\nMap file: {2}\nMap name: {3}\nMap mode: {4}\nPlayers: {5}/{6}",
                        host.config.serverName, host.config.serverPort, host.world.file, host.world.name, host.world.mode, host.players.Count, host.config.serverSlots ), ManagerConsole.COLOR_NORMAL );
                } else {
                    manager.Console.Write( "The host is not running.", ManagerConsole.COLOR_ERROR );
                }
            }, "Shows info about the host process.", "host", false, true );
            
            manager.Console.AddFunction( null, "host.config", ( ConsoleCommand command, ConsoleFunction function ) =>
            {
                if ( thread.IsAlive ) {
                    manager.Console.TraverseObjectWithCommand( command, host.config );
                } else {
                    manager.Console.Write( "The host is not running.", ManagerConsole.COLOR_ERROR );
                }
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

                // A new Host is made for each start. HostUpdate reads this field, so it must be
                // set before thread.Start.
                host = new Host( Globals.Path );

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
				// This only asks the host to stop. The loop sees the flag after its current
				// Update, then host.Exit runs on the host thread.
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
			// Printed entries are taken out of Entries so they do not build up. Entries above the
			// logger's level return early and are neither printed nor removed.
			host.logger.Logged += log =>
			{
				if ( log.Level > host.logger.Level ) return;

				Color color = ManagerConsole.COLOR_NORMAL;
				switch ( log.Level )
				{
					case LogLevel.System: color = ManagerConsole.COLOR_COMMAND; break;
					case LogLevel.Debug: color = ManagerConsole.COLOR_DEBUG; break;
					case LogLevel.Error: color = ManagerConsole.COLOR_ERROR; break;
					case LogLevel.Warn: color = ManagerConsole.COLOR_WARN; break;
					case LogLevel.Trace: color = ManagerConsole.COLOR_TRACE; break;
					// Info entries take their color from the status. Any other status keeps
					// COLOR_NORMAL.
					case LogLevel.Info:
						if ( log.Status == LogStatus.Success )
							color = Color.Green;
						else if ( log.Status == LogStatus.Error )
							color = Color.Red;
						break;
				}

				manager.Console.Write( log.Message, color );
				host.logger.Entries.Remove( log );
			};
			host.Initialize();

			// With no maps.cfg read, every map found in the Maps folder is used.
			if ( !host.ReadMaps() )
			{
				host.logger.WriteWarn( "You don't have a \"maps.cfg\" file defined." );
				host.logger.WriteInfo( "Reading all available maps from the \"Maps\" folder..." );
				host.maps.AddRange( host.CheckAvailableMaps() );
			}

			// If the match fails to load, the loop is skipped and the host exits at once. The
			// thread then ends, so host.start can run again.
			if ( host.LoadMatch( "", true ) )
				while ( !interrupt )
				{
					host.Update();
					// The 2 ms sleep also limits how soon a stop request is noticed.
					Thread.Sleep( 2 );
				}

			host.Exit();
		}
		
	}
	
}
