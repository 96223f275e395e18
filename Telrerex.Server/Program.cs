/*
 * Runs a console game server: turns the command-line arguments into a working path, builds a Host
 * there and prints its log events to the console in color. After initialization it fills the map
 * list from the maps config or, failing that, from the maps folder, then loads a match and calls
 * host.Update in a loop until F4 is pressed. Exit runs once the loop ends or the match fails to
 * load.
 */
using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Server;
using Telrerex.Engine.Variables;
using System;
using System.Threading;

namespace Telrerex.Server
{
    class Program
    {
        public static CommandArguments args;
        public static string path;

        static void Main(string[] args)
        {
            Program.args = new CommandArguments(args);
            Program.path = Constants.CurrentPath(Program.args);

            Console.Title = "Initializing Telrerex Server...";
            Host host = new Host(path);
            host.serverLocal = false;

            host.logger.Logged += log =>
                {
                    // Entries above the logger's configured level are not printed.
                    if (log.Level > host.logger.Level) return;

                    ConsoleColor color = ConsoleColor.Gray;
                    switch (log.Level)
                    {
                        case LogLevel.System: color = ConsoleColor.White; break;
                        case LogLevel.Debug: color = ConsoleColor.Magenta; break;
                        case LogLevel.Error: color = ConsoleColor.DarkRed; break;
                        case LogLevel.Warn: color = ConsoleColor.DarkYellow; break;
                        case LogLevel.Trace: color = ConsoleColor.DarkGray; break;
                        // Info entries take their color from the status: green for success, red
                        // for error, otherwise gray.
                        case LogLevel.Info:
                            if (log.Status == LogStatus.Success)
                                color = ConsoleColor.Green;
                            else if (log.Status == LogStatus.Error)
                                color = ConsoleColor.Red;
                            break;
                    }

                    Console.ForegroundColor = color;
                    // The level prints before the message, e.g. "14:05:09 > [Warn] text".
                    Console.WriteLine("{0}[{2}] {1}", String.Format("{0:HH:mm:ss} > ", DateTime.Now), log.Message, log.Level);
                    Console.ForegroundColor = ConsoleColor.Gray;
                    // Each printed entry is removed from Entries so shown logs don't build up
                    // there.
                    host.logger.Entries.Remove(log);
                };
            host.Initialize();

            if (!host.ReadMaps())
            {
                host.logger.WriteWarn("You don't have a \"maps.cfg\" file defined.");
                host.logger.WriteInfo("Reading all available maps from the \"Maps\" folder...");
                host.maps.AddRange(host.CheckAvailableMaps());
            }

            // KeyAvailable is checked first, so ReadKey only runs when a key is waiting and never
            // blocks Update; other keys are read and ignored.
            if (host.LoadMatch("", true))
                while (!Console.KeyAvailable || Console.ReadKey().Key != ConsoleKey.F4)
                {
                    host.Update();
                    Console.Title = String.Format("[{0}/{1}] {2} - Telrerex Server", host.players.Count, host.config.serverSlots, host.config.serverName);
                    Thread.Sleep(2);
                }


            Console.WriteLine();
            host.Exit();
            // Pauses one second after Exit before the process ends.
            Thread.Sleep(1000);
        }
    }
}
