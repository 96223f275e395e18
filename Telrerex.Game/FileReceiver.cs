using System;
using System.Diagnostics;
using System.IO;

using Lidgren.Network;

namespace Telrerex.Game
{
    /// <summary>
    /// Downloads one file from the server's FileSender: a header (relative path, size in bytes), then chunks
    /// (int length, bytes) in file order; the complete file is written under the base path.
    /// </summary>
    internal class FileReceiver
    {
        public string filePath;
        public string speed = "0.0 KB";
        public float percentage;

        private string fullPath;
        private byte[] data;
        private int received;
        private Stopwatch watch = Stopwatch.StartNew();

        public FileReceiver(NetIncomingMessage header, string basePath)
        {
            filePath = header.ReadString();
            // The whole file is buffered in memory at the size given in the header.
            data = new byte[header.ReadInt32()];
            fullPath = Path.GetFullPath(Path.Combine(basePath, filePath));
            // This rejects paths that resolve outside basePath, such as ones using "..".
            if (!fullPath.StartsWith(Path.GetFullPath(basePath), StringComparison.Ordinal))
                throw new InvalidDataException("The server sent a file outside the data folder: " + filePath);
        }

        // Returns true when the file is complete and written.
        public bool Receive(NetIncomingMessage incoming)
        {
            int length = incoming.ReadInt32();
            // Chunks are appended in arrival order. A chunk running past the header size makes
            // Array.Copy throw.
            Array.Copy(incoming.ReadBytes(length), 0, data, received, length);
            received += length;

            // A zero-length file counts as complete.
            percentage = data.Length == 0 ? 1f : (float)received / data.Length;
            // This is the average rate since construction. For example, 512 KB after 2 s gives
            // "256.0 KB". The Max avoids dividing by zero.
            speed = string.Format("{0:0.0} KB", received / 1024.0 / Math.Max(watch.Elapsed.TotalSeconds, 0.001));

            if (received < data.Length)
                return false;

            // The file is written only once every byte has arrived. Missing folders are created
            // and an existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllBytes(fullPath, data);
            return true;
        }
    }
}
