using System;
using System.Collections.Generic;

namespace Telrerex.Engine.Variables
{
    /// <summary>
    /// The program's command line as "-name value" pairs, e.g. "-path data -ip 127.0.0.1".
    /// </summary>
    public class CommandArguments
    {
        private Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommandArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-")) continue;

                string name = args[i].TrimStart('-');
                // A next token starting with "-" counts as a new name, so negative numbers cannot
                // be values.
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-");
                // Repeats keep the last value; a bare flag maps to "", not null.
                values[name] = hasValue ? args[++i] : "";
            }
        }

        /// <summary>
        /// The value given after "-name", or null when the argument is absent.
        /// </summary>
        public string this[string name]
        {
            get { string value; return values.TryGetValue(name, out value) ? value : null; }
        }
    }
}
