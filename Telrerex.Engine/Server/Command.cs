/*
 * Splits the trimmed line at its first space into a lower-cased command and a trimmed argument;
 * function is the command after its first dot, so "Map.Load x" gives "load" and "x".
 */
using System;

namespace Telrerex.Engine.Server
{
    /// <summary>
    /// An rcon line: "[section.]function argument".
    /// </summary>
    public class Command
    {
        public string message;
        public string function;
        public string argument;

        public bool HasArguments { get { return argument != string.Empty; } }

        public Command(string text)
        {
            message = text.Trim();

            string[] split = message.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string command = split.Length > 0 ? split[0].ToLower() : string.Empty;
            argument = split.Length > 1 ? split[1].Trim() : string.Empty;
            // Without a dot IndexOf gives -1, so function is the whole command.
            function = command.Substring(command.IndexOf('.') + 1);
        }
    }
}
