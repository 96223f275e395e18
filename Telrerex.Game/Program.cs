/*
 * Entry point that lets only one copy run, using a named mutex. It then records the uid and the
 * parsed arguments, sets the global path from those arguments, and runs the Manager until it
 * returns. Any exception that escapes is reported in a message box and written to a crash file.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Variables;

using Telrerex.Game.Core;

namespace Telrerex.Game
{
    static class Program
    {
        public static string uid;
        public static CommandArguments args;

        public static SpriteFont fontChat;
        public static SpriteFont fontChatSmall;
        public static SpriteFont fontConsolas;
        public static SpriteFont fontTitle;
        public static SpriteFont fontSubtitle;

        [STAThread]
        static void Main(string[] args)
        {
            bool single;

            // single is true only when this call created the mutex, meaning no other process
            // already holds it.
            System.Threading.Mutex mutex = new System.Threading.Mutex(true, "TelrerexGame", out single);

            if (!single)
            {
                System.Windows.Forms.MessageBox.Show("Another instance of this application is already running. Please close that first.");

                return;
            }

            Program.uid = ConvertHash.CheckUID();
            Program.args = new CommandArguments(args);
            // Path is derived from the parsed arguments, so it has to follow the line above.
            Globals.Path = Constants.CurrentPath(Program.args);

            try
            {
                using (Manager manager = new Core.Manager())
                    manager.Run();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            // Keeps the mutex reachable until Main ends, so it is not collected, and its ownership
            // released, while the game is running.
            GC.KeepAlive(mutex);
        }

        public static void HandleException(Exception ex)
        {
            System.Windows.Forms.MessageBox.Show("Telrerex had a fatal error.\nA crash log will be generated, please send it to us ASAP so we can fix it.\n\n" + ex.ToString());

            // Written to the current working directory and named from the local time down to the
            // second, so crashes in different seconds get separate files.
            StreamWriter s = new StreamWriter(string.Format("crash_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now));

            s.WriteLine(string.Format("Telrerex version {0} build {1}\n\n{2}", Constants.Version, Constants.Build, ex));

            s.Close();
        }
    }
}
