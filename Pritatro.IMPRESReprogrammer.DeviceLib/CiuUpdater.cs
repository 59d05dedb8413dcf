using Pritatro.IMPRESReprogrammer.CommonUtilsLib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Holds the image and the block cursor for one update. Address stays at the start of the last
    /// block handed out, so a resend can reuse it.
    /// </summary>
    public class CiuUpdater
    {
        private CiuUpdateState state;
        private byte[] Image;
        private byte[] curBlock;

        /// <summary>
        /// 只读，当前帧向对应的写入值（由发送给用户设备的数据中获得，方便升级错误重发时获取对应数据）
        /// </summary>
        public int Address { get; private set; }

        /// <summary>
        /// 只读，下一帧对应的写入地址
        /// </summary>
        public int NextBlkAddress { get; private set; }

        /// <summary>
        /// 无线升级方式可能需要根据信道决定读取不同的波段信息，本代码中未使用
        /// </summary>
        public byte TrunkNo { get; set; }

        public bool isFlashing { get; set; }

        /// <summary>
        /// 用户设备写入升级数据时出现的通讯error时的重发计数（防止写入错误导致升级过程挂死）,使用方需要处理增减的逻辑
        /// </summary>
        public int writeAttempt { get; set; }

        public CiuUpdateState State
        {
            get { return state; }
            set { state = value; }
        }

        public int Progress { get; set; }

        public ProgramingEvent updateEvent { get; set; }

        public CiuUpdater(CiuUpdateState state)
        {
            State = state;
        }

        /// <summary>
        /// 获取下一帧升级数据
        /// </summary>
        public byte[] NextBlk()
        {
            // Blocks are at most 256 bytes, and the last block holds whatever remains. For
            // example, a 600-byte image gives blocks of 256, 256 and 88 bytes. When no bytes
            // remain, the method returns null, which ends the adapter's skipping of blank blocks.
            int len = Image.Length - NextBlkAddress >= 256 ? 256 : Image.Length - NextBlkAddress;
            if (len <= 0)
            {
                return null;
            }
            byte[] sourceBlock = new byte[len];
            System.Array.Copy(Image, NextBlkAddress, sourceBlock, 0, len);
            curBlock = sourceBlock;
            Address = NextBlkAddress;
            NextBlkAddress += len;

            return sourceBlock;
        }

        /// <summary>
        /// 当前帧
        /// </summary>
        public byte[] CurrentBlock()
        {
            return curBlock;
        }

        /// <summary>
        /// Must be called before NextBlk, because Image is null until then. The call also resets
        /// the cursor, so one updater can be reused for a later image.
        /// </summary>
        public void SetImage(byte[] image)
        {
            Image = image;
            Address = 0;
            NextBlkAddress = 0;
            isFlashing = false;
        }
    }

}
