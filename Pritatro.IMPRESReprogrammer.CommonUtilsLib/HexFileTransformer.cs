using System;
using System.Globalization;
using System.IO;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    /// <summary>
    /// Fills a flash image from an Intel HEX file. Bytes no record writes keep the blank flash
    /// value 0xFF. A bad record checksum, or data outside the image, throws InvalidDataException.
    /// </summary>
    public class HexFileTransformer
    {
        private const byte BlankFlash = 0xFF;

        /// <summary>
        /// The 128 KB image of CIU, DUC and GEN2. Addresses past 64 KB come through the extended
        /// address records.
        /// </summary>
        public void ReadInHex(byte[] image, int size, string path)
        {
            for (int i = 0; i < size; i++)
            {
                image[i] = BlankFlash;
            }
            uint baseAddress = 0;
            foreach (string line in File.ReadLines(path))
            {
                byte[] record = ParseRecord(line);
                if (record == null)
                {
                    continue;
                }
                // Layout: length, address (2 bytes), type, data, checksum; all bytes sum to zero.
                int length = record[0];
                byte sum = 0;
                foreach (byte value in record)
                {
                    sum += value;
                }
                if (record.Length != length + 5 || sum != 0)
                {
                    throw new InvalidDataException("Bad HEX record: " + line);
                }
                uint address = (uint)((record[1] << 8) | record[2]);
                switch (record[3])
                {
                    case 0x00:
                        for (int i = 0; i < length; i++)
                        {
                            uint target = baseAddress + address + (uint)i;
                            if (target >= size)
                            {
                                throw new InvalidDataException("HEX data outside the image: " + line);
                            }
                            image[target] = record[4 + i];
                        }
                        break;
                    case 0x01:
                        return;
                    case 0x02: // extended segment address: paragraph number
                        baseAddress = (uint)((record[4] << 8) | record[5]) << 4;
                        break;
                    case 0x04: // extended linear address: upper 16 bits
                        baseAddress = (uint)((record[4] << 8) | record[5]) << 16;
                        break;
                }
            }
        }

        /// <summary>
        /// The bytes of an Intel HEX record line (length, address, type, data, checksum), or null
        /// for a line that is no record.
        /// </summary>
        public static byte[] ParseRecord(string line)
        {
            line = line.Trim();
            if (!line.StartsWith(":") || line.Length < 11)
            {
                return null;
            }
            byte[] record = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < record.Length; i++)
            {
                record[i] = Byte.Parse(line.Substring(1 + i * 2, 2), NumberStyles.AllowHexSpecifier);
            }
            return record;
        }

        /// <summary>
        /// The 512 KB Gen2E image.
        /// </summary>
        public void ReadInHexGen2E(byte[] image, int size, string path)
        {
            ReadInHex(image, size, path);
        }
    }
}
