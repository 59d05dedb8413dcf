using System;
using System.Collections.Generic;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Steps through the Pocket file's Intel HEX lines (ProgramingEvent.hexfile) for one pocket:
    /// each data record is written with its address, then read back and compared.
    /// </summary>
    public class GEN2Updater
    {
        private List<string> HexLines = new List<string>();
        private int BaseAddress;

        /// <summary>
        /// The data bytes of the current record.
        /// </summary>
        public byte[] data = new byte[0];

        public GEN2Updater(GEN2UpdateState state)
        {
            State = state;
        }

        public GEN2UpdateState State { get; set; }
        public int Progress { get; set; }
        public ProgramingEvent updateEvent { get; set; }
        public int writeAttempt { get; set; }
        public byte PocketNo { get; set; }

        /// <summary>
        /// The pockets whose programming failed.
        /// </summary>
        public List<int> FailedPockets { get; private set; } = new List<int>();

        /// <summary>
        /// How many lines have been read so far.
        /// </summary>
        public int LineNumber { get; private set; }

        /// <summary>
        /// The flash address of the current record (extended address included).
        /// </summary>
        public int OriginalAddress { get; private set; }

        /// <summary>
        /// Starts again from the first line.
        /// </summary>
        public void SetImage(List<string> hexfile)
        {
            HexLines = hexfile ?? new List<string>();
            LineNumber = 0;
            BaseAddress = 0;
            data = new byte[0];
        }

        /// <summary>
        /// The number of lines.
        /// </summary>
        public int ImageLength()
        {
            return HexLines.Count;
        }

        public short DataLength()
        {
            return (short)data.Length;
        }

        /// <summary>
        /// Moves to the next data record, following extended address records. False when no data
        /// record is left.
        /// </summary>
        public bool NextHexLine()
        {
            while (LineNumber < HexLines.Count)
            {
                byte[] record = HexFileTransformer.ParseRecord(HexLines[LineNumber++]);
                if (record == null)
                {
                    continue;
                }
                int address = (record[1] << 8) | record[2];
                switch (record[3])
                {
                    case 0x00:
                        data = new byte[record[0]];
                        Array.Copy(record, 4, data, 0, data.Length);
                        OriginalAddress = BaseAddress + address;
                        return true;
                    case 0x02:
                        BaseAddress = ((record[4] << 8) | record[5]) << 4;
                        break;
                    case 0x04:
                        BaseAddress = ((record[4] << 8) | record[5]) << 16;
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// True when no data record follows the current one.
        /// </summary>
        public bool IsPocketFinished()
        {
            for (int i = LineNumber; i < HexLines.Count; i++)
            {
                byte[] record = HexFileTransformer.ParseRecord(HexLines[i]);
                if (record != null && record[3] == 0x00)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when the bytes read back from the device are the current record's.
        /// </summary>
        public bool VerifyImageResult(byte[] result)
        {
            if (result == null || result.Length != data.Length)
            {
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                if (result[i] != data[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
