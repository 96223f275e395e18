/*
 * Loads a settings file into a case-insensitive dictionary and keeps the order in which keys were
 * first seen, so Save writes them back in that order. Initialize must run before Save, because it
 * sets the path and the write format. The typed getters parse the stored string and fall back to
 * the given default when the key is missing or does not parse. SetValue stores every value as an
 * invariant-culture string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.Xna.Framework.Input;

using Telrerex.Engine.Variables;

namespace Telrerex.Engine.Components
{
    /// <summary>
    /// A settings file of "key = value" lines: the line pattern gives the key (group 1) and the value (group 2),
    /// the write format turns them back into a line.
    /// </summary>
    public class Configuration
    {
        private string path;
        private string format;
        /// <summary>
        /// Order of first appearance, for Save. Because the dictionary ignores case, "Volume" and
        /// "volume" are one entry with one place in this list.
        /// </summary>
        private List<string> keys = new List<string>();
        private Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the file; when it is missing and create is set, an empty one is written.
        /// </summary>
        public void Initialize(string path, bool create, string pattern, string format)
        {
            this.path = path;
            this.format = format;

            if (!File.Exists(path))
            {
                if (create)
                    Save(true);
                return;
            }

            // The pattern is matched once per line, with case ignored.
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);

            foreach (string line in File.ReadAllLines(path))
            {
                Match match = regex.Match(line);
                // Lines that do not match, or whose key group is empty, are skipped. Keys are
                // lowercased, and a repeated key keeps its first position and takes the last
                // value.
                if (match.Success && match.Groups[1].Value.Length > 0)
                    SetValue(match.Groups[1].Value.ToLower(), match.Groups[2].Value.TrimEnd('\r'));
            }
        }

        public void SetValue(string key, object value)
        {
            // Case-insensitive lookup, so a key differing only in case is not added to the order
            // list a second time.
            if (!values.ContainsKey(key))
                keys.Add(key);

            // Stored in invariant form, so 0.5f becomes "0.5" and true becomes "True". GetBoolean
            // lowercases on reading, so "True" reads back as true.
            values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public string GetValue(string key, string def, bool trim)
        {
            string value;
            if (!values.TryGetValue(key, out value))
                return def;

            return trim ? value.Trim() : value;
        }

        public bool GetBoolean(string key, bool def)
        {
            // A missing key reads as "" and matches none of these cases, so the default is
            // returned. Any casing of "1", "0", "true" or "false" is accepted.
            string value = GetValue(key, "", true).ToLower();
            if (value == "1" || value == "true") return true;
            if (value == "0" || value == "false") return false;
            return def;
        }

        public byte GetByte(string key, byte def)
        {
            byte value;
            // A number outside the type's range, such as "300" for a byte, fails to parse and
            // gives the default.
            return byte.TryParse(GetValue(key, "", true), NumberStyles.Integer, Constants.NumberCulture, out value) ? value : def;
        }

        public short GetShort(string key, short def)
        {
            short value;
            return short.TryParse(GetValue(key, "", true), NumberStyles.Integer, Constants.NumberCulture, out value) ? value : def;
        }

        public int GetInteger(string key, int def)
        {
            int value;
            return int.TryParse(GetValue(key, "", true), NumberStyles.Integer, Constants.NumberCulture, out value) ? value : def;
        }

        public float GetFloat(string key, float def)
        {
            float value;
            return float.TryParse(GetValue(key, "", true), Constants.NumberStyle, Constants.NumberCulture, out value) ? value : def;
        }

        public Keys GetKey(string key, Keys def)
        {
            Keys value;
            // Enum names match regardless of case, so "space" reads as Keys.Space. Enum.TryParse
            // also accepts numeric strings.
            return Enum.TryParse<Keys>(GetValue(key, "", true), true, out value) ? value : def;
        }

        public Keys GetKeyFromString(string text)
        {
            Keys value;
            // Falls back to Keys.None instead of a caller default.
            return Enum.TryParse<Keys>(text, true, out value) ? value : Keys.None;
        }

        /// <summary>
        /// Writes every value back to the file.
        /// </summary>
        public void Save(bool all)
        {
            // The format gets the key as {0} and the value as {1}. When Initialize finds no file,
            // the list is still empty and an empty file is written.
            List<string> lines = new List<string>();
            foreach (string key in keys)
                lines.Add(string.Format(format, key, values[key]));

            File.WriteAllLines(path, lines);
        }
    }
}
