using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Pritatro.IMPRESReprogrammer.ReprogrammerLib;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// Makes firmware files as the update server holds them: Intel HEX or HFX text, encrypted.
    /// </summary>
    public static class TestFirmware
    {
        /// <summary>
        /// Deterministic data of the given length.
        /// </summary>
        public static byte[] Data(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        /// <summary>
        /// Intel HEX lines for the blocks, 16 data bytes a record, with extended linear address
        /// records past 64 KB.
        /// </summary>
        public static List<string> HexLines(params KeyValuePair<int, byte[]>[] blocks)
        {
            var lines = new List<string>();
            int upper = 0;
            foreach (var block in blocks)
            {
                for (int off = 0; off < block.Value.Length; off += 16)
                {
                    int address = block.Key + off;
                    if (address >> 16 != upper)
                    {
                        upper = address >> 16;
                        lines.Add(Record(0, 4, new[] { (byte)(upper >> 8), (byte)upper }));
                    }
                    lines.Add(Record(address & 0xFFFF, 0, block.Value.Skip(off).Take(16).ToArray()));
                }
            }
            lines.Add(Record(0, 1, new byte[0]));
            return lines;
        }

        /// <summary>
        /// An HFX image: HEX-style data records whose 16-bit little-endian word sum is zero (the
        /// last word is set to make it so).
        /// </summary>
        public static List<string> HfxLines(int address, byte[] image)
        {
            ushort sum = 0;
            for (int i = 0; i < image.Length - 2; i += 2)
            {
                sum += (ushort)(image[i] | image[i + 1] << 8);
            }
            ushort last = (ushort)(0x10000 - sum);
            image[image.Length - 2] = (byte)last;
            image[image.Length - 1] = (byte)(last >> 8);
            var lines = new List<string>();
            for (int off = 0; off < image.Length; off += 16)
            {
                lines.Add(Record(address + off, 0, image.Skip(off).Take(16).ToArray()));
            }
            return lines;
        }

        public static string Record(int address, int type, byte[] data)
        {
            var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
            bytes.AddRange(data);
            bytes.Add((byte)(-bytes.Sum(b => b)));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Writes the lines encrypted as the update server serves them.
        /// </summary>
        public static void WriteEncrypted(string path, IEnumerable<string> lines)
        {
            byte[] plain = Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n");
            using (SymmetricAlgorithm cipher = Crypt.CreateCipher())
            using (var output = File.Create(path))
            using (var crypto = new CryptoStream(output, cipher.CreateEncryptor(), CryptoStreamMode.Write))
            {
                crypto.Write(plain, 0, plain.Length);
            }
        }
    }
}
