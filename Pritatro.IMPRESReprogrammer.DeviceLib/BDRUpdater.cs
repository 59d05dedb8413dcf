/*
 * Holds one firmware image and hands it out in Segment-sized blocks, along with the progress,
 * retry counters, phase and request that the reprogramming state shares with the adapter. SetImage
 * copies the image and rewinds the offsets. Each NextBlk call then takes the next block, keeps it
 * as CurrentBlock and sets Address to its offset plus LATEST_SW_ADDRESS.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class BDRUpdater
    {
        public const int LATEST_SW_ADDRESS = 0x00010000;
        public const int LATEST_SW_SECTOR = 0x02;

        private BDRUpdateState state;
        /// <summary>
        /// Block size in bytes, 256 unless Segment is changed.
        /// </summary>
        private int segment = 256;
        private byte[] curBlock;
        private byte[] Image;

        public BDRUpdater(BDRUpdateState state)
        {
            this.State = state;
        }

        public BDRUpdateState State
        {
            get { return this.state; }
            set { this.state = value; }
        }
        public bool HasMoreBlks
        {
            get { return NextBlkAddress < Image.Length; }
        }
        public byte[] CurrentBlock
        {
            get { return this.curBlock; }
        }
        public int ImageLength
        {
            get { return this.Image == null ? 0 : this.Image.Length; }
        }
        public int Segment
        {
            get { return this.segment; }
            set { this.segment = value; }
        }
        public int Progress { get; set; }
        public int Address { get; private set; }
        public int writeAttempt { get; set; }
        public int readAttempt { get; set; }
        public int NextBlkAddress { get; private set; }
        public int CurrentBlkLength
        {
            get { return this.curBlock == null ? 0 : this.curBlock.Length; }
        }

        public ProgramingEvent updateEvent { get; set; }


        /// <summary>
        /// Example with a 600-byte image and Segment 256: three calls return blocks at offsets 0,
        /// 256 and 512, with lengths 256, 256 and 88 and Address 0x10000, 0x10100 and 0x10200. A
        /// fourth call finds length 0 and returns an empty array rather than null; null comes only
        /// when NextBlkAddress is past the end.
        /// </summary>
        public byte[] NextBlk()
        {
            int length = this.Image.Length - this.NextBlkAddress;
            length = length >= this.segment ? this.segment : length;
            if (length < 0)
                return null;
            byte[] tmp = new byte[length];
            System.Array.Copy(this.Image, this.NextBlkAddress, tmp, 0, length);
            this.curBlock = tmp;
            this.Address = this.NextBlkAddress + LATEST_SW_ADDRESS;
            this.NextBlkAddress += length;
            return tmp;
        }
        public void SetImage(byte[] image)
        {
            this.Image = new byte[image.Length];
            System.Array.Copy(image, this.Image, image.Length);
            Address = 0;
            NextBlkAddress = 0;

        }
    }
}
