using System;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class DucUpdater
    {
        private DucUpdateState state;
        public DucUpdateState State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }

        public DucUpdater(DucUpdateState state)
        {
            this.State = state;
        }

        private Byte[] Image;
        private Byte[] curBlock;
        public int Address { get; private set; }
        public int NextBlkAddress { get; private set; }

        /// <summary>
        /// Takes the next block of up to 256 bytes and moves NextBlkAddress forward by its length.
        /// At the end of the image len is 0 and null is returned, which ends the adapter's
        /// skipping of blank blocks.
        /// </summary>
        public Byte[] NextBlk()
        {
            int len = Image.Length - NextBlkAddress >= 256 ? 256 : Image.Length - NextBlkAddress;
            if (len <= 0)
                return null;
            Byte[] blk = new Byte[len];
            Array.Copy(Image, NextBlkAddress, blk, 0, len);
            curBlock = blk;
            // Address keeps the start of the block just taken, so a resend can reuse curBlock and
            // its address.
            this.Address = NextBlkAddress;
            NextBlkAddress = NextBlkAddress + len;
            return blk;
        }

        public Byte[] CurrentBlock()
        {
            return curBlock;
        }

        /// <summary>
        /// Starts reading from the beginning of a new image and clears isFlashing so that a timeout
        /// sends its first block.
        /// </summary>
        public void SetImage(Byte[] image)
        {
            this.Image = image;
            this.Address = 0;
            NextBlkAddress = 0;
            isFlashing = false;
        }

        public byte TrunkNo { get; set; }
        public bool isFlashing { get; set; }
        public int writeAttempt { get; set; }
        public int Progress { get; set; }

        public Pritatro.IMPRESReprogrammer.CommonUtilsLib.ProgramingEvent updateEvent { get; set; }
    }
}
