/*
 * Reads an Intel HEX style text file into one flat byte image. Each data record's checksum is
 * checked, gaps between records are filled with 0xFF, and the finished image must sum to zero as
 * 16-bit little-endian words. A missing file, failed check, parse error or empty image gives null
 * instead of an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public class HxfFileTransformer
    {
        public byte[] LoadHxfFile(string filename)
        {
            FileInfo fi = new FileInfo(filename);
            try
            {
                List<byte> tempBuffer = new List<byte>();
                if (!fi.Exists)
                {
                    return null;
                }
                using (StreamReader sr = fi.OpenText())
                {
                    uint len = 0;

                    uint data_len = 0;
                    uint addr = 0;
                    uint type = 0;
                    byte chsum = 0;
                    string content = string.Empty;
                    while ((content = sr.ReadLine()) != null)
                    {
                        ParseString(content, out data_len, out addr, out type);
                        // The record's own bytes are summed in a byte, and then the data bytes and
                        // the checksum byte are added. For ":0300300002337A1E" that is
                        // 03+00+30+00+02+33+7A = E2, and E2+1E wraps to 00, so the record passes.
                        chsum = (byte)(data_len + (byte)((addr >> 8)) + (addr & 0xff) + type);
                        // Only data records (type 00) add to the image; other records and records
                        // with zero length skip the checksum check and add nothing.
                        if (data_len > 0 && type == 0)
                        {
                            // The image starts at the first data record's address, not at zero, so
                            // an offset there leaves no leading fill.
                            if (len == 0)
                            {
                                len = addr;
                            }
                            // A gap before the next record is filled with 0xFF. A record at or
                            // below the current end adds no fill and is appended as it stands.
                            while (len < addr)
                            {
                                tempBuffer.Add(255);
                                len++;
                            }
                            for (int off = 0; off < data_len; off++)
                            {
                                byte val = Byte.Parse(content.Substring(9 + off * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                                tempBuffer.Add(val);
                                chsum += val;
                                len++;
                            }
                            // The checksum byte follows the data, two hex characters past the last
                            // data byte.
                            uint tempChsum = uint.Parse(content.Substring(9 + (int)data_len * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                            chsum += (byte)tempChsum;
                            if (chsum != 0)
                            {
                                return null;
                            }

                        }
                    }
                    // The image is summed as little-endian 16-bit words with 16-bit wraparound.
                    // For bytes 01 00 FF FF that is 0x0001 + 0xFFFF = 0x10000, which wraps to 0
                    // and passes.
                    ushort t_CSValue = 0;
                    for (int i = 0; i < tempBuffer.Count; i += 2)
                    {
                        byte LowByte = tempBuffer[i];
                        byte HighByte = tempBuffer[i + 1];
                        t_CSValue += (ushort)((HighByte << 8) | LowByte);
                    }
                    if (t_CSValue != 0)
                    {
                        return null;
                    }
                }
                // A file with no data records gives null.
                if (tempBuffer.Count == 0)
                {
                    return null;
                }
                return tempBuffer.ToArray();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Lines shorter than 10 characters yield all zeros. A hex error in a field throws, so the
        /// file is not read as complete.
        /// </summary>
        private static void ParseString(string content, out uint length, out uint address, out uint type)
        {
            length = 0;
            address = 0;
            type = 0;
            if (content.Length < 10)
            {
                return;
            }
            length = uint.Parse(content.Substring(1, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            address = uint.Parse(content.Substring(3, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
            type = uint.Parse(content.Substring(7, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
        }
    }
}
