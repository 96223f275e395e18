/*
 * Shared settings: a version number from the running assembly, a build label, invariant number
 * parsing rules, and resolution of the base path.
 */
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using System.Reflection;

namespace Telrerex.Engine.Variables
{
    public static class Constants
    {
        /// <summary>
        /// Only the Revision part of the executing assembly's version.
        /// </summary>
        public static int    Version       { get { return Assembly.GetExecutingAssembly().GetName().Version.Revision; } }
        public static string Build         { get { return "20210812_205000"; } }

        public static NumberStyles        NumberStyle   { get { return NumberStyles.Float; } }
        /// <summary>
        /// Invariant formatting, so "1.5" parses the same way under any system locale.
        /// </summary>
        public static NumberFormatInfo    NumberCulture { get { return CultureInfo.InvariantCulture.NumberFormat; } }

        /// <summary>
        /// Example: a path argument "data" with working directory "/srv" gives "/srv/data/".
        /// Without a path argument the working directory is used, and the result always ends with
        /// the separator.
        /// </summary>
        public static string CurrentPath(CommandArguments args)
        {
            string path = Path.GetFullPath(args["path"] ?? Directory.GetCurrentDirectory());
            return path + (!path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? Path.DirectorySeparatorChar.ToString() : "");
        }
    }
}
