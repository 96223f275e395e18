// Part of the replacement of the Lidgren network library (not served by any package registry) over LiteNetLib.
using System;
using System.Text;

namespace Lidgren.Network
{
    /// <summary>
    /// The bits of a message: written and read least significant bit first, little-endian, bools as one bit,
    /// strings as a 7-bit-encoded byte count and UTF-8.
    /// </summary>
    public class NetBuffer
    {
        private byte[] data;
        private int bitLength;

        internal NetBuffer(byte[] bytes, int bits)
        {
            data = bytes;
            bitLength = bits;
        }

        public int LengthBytes { get { return (bitLength + 7) >> 3; } }

        /// <summary>The read position, in bits.</summary>
        public long Position { get; set; }

        internal byte[] ToArray()
        {
            byte[] bytes = new byte[LengthBytes];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private void WriteBits(ulong value, int bits)
        {
            if (bitLength + bits > data.Length * 8)
                Array.Resize(ref data, Math.Max(data.Length * 2, (bitLength + bits + 7) >> 3));
            for (int i = 0; i < bits; i++, bitLength++)
                if (((value >> i) & 1) != 0)
                    data[bitLength >> 3] |= (byte)(1 << (bitLength & 7));
        }

        private void CheckLength(long bits)
        {
            if (Position + bits > bitLength)
                throw new IndexOutOfRangeException("Trying to read past the buffer size");
        }

        private ulong ReadBits(int bits)
        {
            CheckLength(bits);
            ulong value = 0;
            for (int i = 0; i < bits; i++, Position++)
                if ((data[Position >> 3] & (1 << (int)(Position & 7))) != 0)
                    value |= 1UL << i;
            return value;
        }

        public void Write(bool value) { WriteBits(value ? 1UL : 0UL, 1); }
        public void Write(byte value) { WriteBits(value, 8); }
        public void Write(short value) { WriteBits((ushort)value, 16); }
        public void Write(int value) { WriteBits((uint)value, 32); }
        public void Write(uint value) { WriteBits(value, 32); }
        public void Write(long value) { WriteBits((ulong)value, 64); }
        public void Write(float value) { WriteBits((uint)BitConverter.SingleToInt32Bits(value), 32); }

        public void Write(byte[] bytes)
        {
            foreach (byte b in bytes)
                WriteBits(b, 8);
        }

        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            uint length = (uint)bytes.Length;
            for (; length >= 0x80; length >>= 7)
                WriteBits((length & 0x7f) | 0x80, 8);
            WriteBits(length, 8);
            Write(bytes);
        }

        /// <summary>Fills the last byte with zero bits.</summary>
        public void WritePadBits()
        {
            WriteBits(0, LengthBytes * 8 - bitLength);
        }

        public bool ReadBoolean() { return ReadBits(1) != 0; }
        public byte ReadByte() { return (byte)ReadBits(8); }
        public short ReadInt16() { return (short)ReadBits(16); }
        public int ReadInt32() { return (int)ReadBits(32); }
        public uint ReadUInt32() { return (uint)ReadBits(32); }
        public long ReadInt64() { return (long)ReadBits(64); }
        public float ReadFloat() { return BitConverter.Int32BitsToSingle((int)ReadBits(32)); }

        public byte[] ReadBytes(int count)
        {
            CheckLength(count * 8L);
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = ReadByte();
            return bytes;
        }

        public string ReadString()
        {
            int length = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadByte();
                length |= (b & 0x7f) << shift;
                if (b < 0x80)
                    break;
            }
            return Encoding.UTF8.GetString(ReadBytes(length));
        }

        /// <summary>Moves the read position to the start of the next byte.</summary>
        public void SkipPadBits()
        {
            Position = (Position + 7) >> 3 << 3;
        }
    }
}
