using System;
using System.Collections.Generic;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Builds and reads frames. Numbers are written least significant byte first, as the frame
    /// lengths are (6 is written 0x06, 0x00).
    /// </summary>
    public class BytesBuilder
    {
        private List<byte> Bytes = new List<byte>();

        public int Length
        {
            get { return Bytes.Count; }
        }

        public void Add(byte value)
        {
            Bytes.Add(value);
        }

        public void Add(short value)
        {
            Bytes.AddRange(BitConverter.GetBytes(value));
        }

        public void Add(ushort value)
        {
            Bytes.AddRange(BitConverter.GetBytes(value));
        }

        public void Add(int value)
        {
            Bytes.AddRange(BitConverter.GetBytes(value));
        }

        public void Add(uint value)
        {
            Bytes.AddRange(BitConverter.GetBytes(value));
        }

        public void Add(byte[] data)
        {
            Bytes.AddRange(data);
        }

        public void Add(byte[] data, int start, int length)
        {
            for (int i = 0; i < length; i++)
            {
                Bytes.Add(data[start + i]);
            }
        }

        public byte[] GetBytes()
        {
            return Bytes.ToArray();
        }

        public byte[] GetBytes(int start, int length)
        {
            return Bytes.GetRange(start, length).ToArray();
        }

        public byte GetByte(int index)
        {
            return Bytes[index];
        }

        /// <summary>
        /// The eight bytes from start as a number; bigEndian reads the most significant first.
        /// </summary>
        public long GetInt64(int start, bool bigEndian)
        {
            byte[] value = GetBytes(start, 8);
            if (bigEndian == BitConverter.IsLittleEndian)
            {
                Array.Reverse(value);
            }
            return BitConverter.ToInt64(value, 0);
        }
    }

    /// <summary>
    /// The frames' CRC: CRC-8 with the reflected polynomial 0x31 (0x8C), starting at zero.
    /// </summary>
    public static class CRCCalculate
    {
        public static byte CalculateCRC(byte[] buffer, int length)
        {
            byte crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (byte)((crc & 0x01) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
                }
            }
            return crc;
        }

        public static byte CalculateCRC(BytesBuilder buffer, int length)
        {
            return CalculateCRC(buffer.GetBytes(), length);
        }
    }
}
