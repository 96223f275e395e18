using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telrerex.Engine
{
    /// <summary>
    /// MD5 hashes, as hex, that client and server compare.
    /// </summary>
    public static class ConvertHash
    {
        /// <summary>
        /// The hash of a file's bytes; throws when the file is missing.
        /// </summary>
        public static string CheckFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return Convert.ToHexString(MD5.HashData(stream)).ToLower();
        }

        public static string CheckSum(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLower();
        }

        /// <summary>
        /// An id of this machine.
        /// </summary>
        public static string CheckUID()
        {
            // Uses the Linux machine-id when present, otherwise the machine name, so the id
            // changes if the machine is renamed.
            string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            return CheckSum(id);
        }
    }
}
