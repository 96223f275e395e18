using System;
using System.IO;

using Lidgren.Network;

namespace Telrerex.Engine.Server
{
    /// <summary>
    /// Uploads one file to a client, reliable and ordered on MessageChannel.Files. The client's FileReceiver reads:
    /// first a message byte DataStatus.FileHeader, string relative path (e.g. "Maps/x.map"), int total size in bytes;
    /// then messages byte DataStatus.FileBytes, int chunk length, the chunk's bytes, in file order, at least one of them.
    /// </summary>
    public class FileSender
    {
        /// <summary>
        /// Example: a 20000-byte file goes out as chunks of 8192, 8192 and 3616 bytes over three
        /// Send calls.
        /// </summary>
        public const int ChunkSize = 8192;

        private NetConnection connection;
        private string relativePath;
        private byte[] data;
        /// <summary>
        /// -1 means the header has not been sent yet.
        /// </summary>
        private int offset = -1;

        public FileSender(NetConnection connection, string absolutePath, string relativePath)
        {
            this.connection = connection;
            this.relativePath = relativePath;
            // The whole file is loaded up front. A missing file throws here, before the caller
            // adds the sender to its list.
            this.data = File.ReadAllBytes(absolutePath);
        }

        /// <summary>
        /// Sends the next part of the file (the header with the first chunk).
        /// </summary>
        /// <returns>true when the whole file is sent.</returns>
        public bool Send()
        {
            NetOutgoingMessage outgoing;

            if (offset < 0)
            {
                outgoing = connection.Peer.CreateMessage();
                outgoing.Write((byte)DataStatus.FileHeader);
                outgoing.Write(relativePath);
                outgoing.Write(data.Length);
                // The header and the chunks share one reliable, ordered channel, so the client
                // always sees the header before any bytes, in file order.
                connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, (int)MessageChannel.Files);
                offset = 0;
            }

            // For an empty file the first call sends the header plus one zero-length chunk, then
            // reports completion.
            int length = Math.Min(ChunkSize, data.Length - offset);
            byte[] chunk = new byte[length];
            Array.Copy(data, offset, chunk, 0, length);

            outgoing = connection.Peer.CreateMessage();
            outgoing.Write((byte)DataStatus.FileBytes);
            outgoing.Write(length);
            outgoing.Write(chunk);
            connection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, (int)MessageChannel.Files);

            offset += length;
            return offset >= data.Length;
        }
    }
}
