/*
 * Drives a serial-port link to a device with framed messages whose header is a channel byte, a
 * little-endian 16-bit length covering the whole frame, and a message id. Every path that touches
 * the port checks CurrentSerialPort first and returns null or false while it is null, so Open must
 * succeed before reads or sends can work. ReadMessage polls for a header and collects the rest of
 * the frame, falling back to ReadBlockMsg when it has not yet arrived. WriteMessage routes a
 * StateMessage to ACK or device-info frames built here, while reprogramming frames come from
 * DUCCommandEncoder. SendImage and Resend walk a DucUpdater's blocks, skipping blocks that
 * BlankCheck finds all 0xFF.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using System;
using System.Linq;
using System.Text;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using System.IO.Ports;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class DUCAdapter : IDeviceAdapter
    {
        private string _PortName = String.Empty;
        public string PortName { get { return _PortName; } set { _PortName = value; } }
        /// <summary>
        /// Null until Open succeeds, and set back to null by Close or by a failed Open; every read
        /// and send checks it first.
        /// </summary>
        private SerialPort CurrentSerialPort = null;
        public string DeviceType { get; set; }
        public AdapterState State { get; set; }

        /// <summary>
        /// Keeps ReadBlockMsg polling while true; that method sets it on entry and clears it on its
        /// two-second limit or an exception, and Close clears it too, so its final value is that
        /// method's result.
        /// </summary>
        private bool IsReadingTimeout = false;
        private string _DeviceName = null;
        public string DeviceName { get { return _DeviceName; } set { _DeviceName = value; } }
        
        /// <summary>
        /// Used for the port's read and write timeouts in milliseconds (10 * 1000 = 10000);
        /// ReadBlockMsg uses its own two-second limit instead.
        /// </summary>
        private const int TIMEOUT_SECONDS = 10;

        /// <summary>
        /// Size of the receive buffer in ReadMessage, which holds one whole frame including its
        /// four-byte header.
        /// </summary>
        private const int BUFF_LENGTH = 1024;

        private bool _hasUnknownId = false;
        public bool hasUnknownId { get { return _hasUnknownId; } set { _hasUnknownId = value; } }

        /// <summary>
        /// Two 0x20000-byte (131072) images, each filled with 0xFF by SendReprogramStartMsg.
        /// </summary>
        private byte[] usbImage = new byte[0x20000];
        private byte[]  pocketImage = new byte[0x20000];

        /// <summary>
        /// Count of bytes kept after the header when a received message id is 5.
        /// </summary>
        private const int SIZEOF_BATTERY_DATA = 584;

        /// <summary>
        /// Builds the reprogram-start and block-write frames; ACK and device-info frames are built
        /// in this class directly.
        /// </summary>
        private IDeviceCommandEncoder CommandEncoder = new DUCCommandEncoder();

        public DUCAdapter(string devicename, string portname)
        {
            DeviceName = devicename;
            PortName = portname;
            hasUnknownId = false;
        }

        public  bool Open()
        {
            // Without a port name nothing is created and State is left unchanged.
            if (PortName == String.Empty)
            {
                return false;
            }

            // A port left open by an earlier Open is closed and released before a new one is made;
            // if closing throws, Open returns false and keeps the old object.
            if (CurrentSerialPort != null)
            {
                if (CurrentSerialPort.IsOpen)
                {
                    try
                    {
                        CurrentSerialPort.Close();
                        CurrentSerialPort.Dispose();
                        CurrentSerialPort = null;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            
            //step1: open a new serial port 
            CurrentSerialPort = new SerialPort();
            CurrentSerialPort.PortName = PortName;
            CurrentSerialPort.ReadTimeout = TIMEOUT_SECONDS*1000;
            CurrentSerialPort.WriteTimeout = TIMEOUT_SECONDS * 1000;
            try
            {
                CurrentSerialPort.Open();
                // State becomes READY only after the port actually opens.
                State = AdapterState.READY;
            }
            catch
            {
                // On failure the field is cleared so later reads and sends see no port rather than
                // an unopened one.
                CurrentSerialPort = null;
                return false;
            }

            return true;
        }

        public void Close()
        {
            // Clearing the flag ends any ReadBlockMsg loop at its next check.
            IsReadingTimeout = false;
            
            if (CurrentSerialPort != null)
            {
                if (CurrentSerialPort.IsOpen)
                {
                    try
                    {
                        CurrentSerialPort.Close();
                        CurrentSerialPort.Dispose();
                        CurrentSerialPort = null;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns one received frame as a StateMessage, or null when no port is open, fewer than
        /// four bytes are waiting, the rest of the frame does not arrive in time, or the port
        /// throws.
        /// </summary>
        public object ReadMessage()
        {
            if (CurrentSerialPort == null)
            {
                return null;
            }

            byte[] RecvBuffer = new byte[BUFF_LENGTH];
            int mlen = 0;
            

            try
            {
                //read all the data from UBS
                RecvBuffer[1] = 0;
                RecvBuffer[3] = 0;
                // The four header bytes are channel, length low byte, length high byte and message
                // id; nothing is consumed until all four are waiting.
                if (CurrentSerialPort.BytesToRead >= 4)
                {
                    //read the byte length
                    CurrentSerialPort.Read(RecvBuffer, 0, 4);
                    // The length counts the whole frame, header included: header bytes 0x10, 0x00
                    // give 0x00 << 8 + 0x10 = 16, leaving 12 bytes to read at offset 4.
                    mlen = RecvBuffer[2];
                    mlen <<= 8; mlen += RecvBuffer[1];

                    // If the rest of the frame is already buffered it is read in one call;
                    // otherwise ReadBlockMsg polls for it and a timeout drops the frame.
                    if (CurrentSerialPort.BytesToRead + 4 >= mlen)
                    {
                        CurrentSerialPort.Read(RecvBuffer, 4, mlen - 4);
                    }
                    else if(ReadBlockMsg(mlen - 4, 4, RecvBuffer) == false)
                    {
                        return null;
                    }

                    StateMessage Message = new StateMessage();
                    // Byte 0 serves as both channel and pocket number, and the message id is also
                    // kept as OriginalMessage so an ACK can echo it later.
                    Message.Channel = RecvBuffer[0];
                    Message.DeviceMessage = RecvBuffer[3];
                    Message.DeviceName = DeviceName;
                    Message.PocketNumber = RecvBuffer[0];
                    Message.OriginalMessage = Message.DeviceMessage;

                    // Id 5 carries battery data: only the 584 bytes after the header go into
                    // RecvBuffer; any other id keeps the whole frame, header and CRC included.
                    if (Message.DeviceMessage == 5)
                    {
                        Message.RecvBuffer.Add(RecvBuffer, 4, SIZEOF_BATTERY_DATA);

                        Message.RecvLength = SIZEOF_BATTERY_DATA;
                    }
                    else
                    {
                        Message.RecvBuffer.Add(RecvBuffer, 0, mlen);
                        Message.RecvLength = mlen;
                    }

                    return Message;
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only a StateMessage; null or any other type returns false without sending.
        /// </summary>
        public bool WriteMessage(object message)
        {
            if (message == null)  return false;

            StateMessage StateMessage = message as StateMessage;
            if (StateMessage == null) return false;

            return ProcessWriteMessage(StateMessage);
        }

        /// <summary>
        /// Reads size bytes into rxBuffer starting at postion, taking at most what is still needed
        /// each pass and sleeping 100 ms between polls while bytes remain. Returns true when all
        /// bytes are read or size is zero or less, and false after more than two seconds or an
        /// exception.
        /// </summary>
        private bool ReadBlockMsg(int size, int postion, byte[] rxBuffer)
        {
            IsReadingTimeout = true;

            if (size <= 0) return true;

            TimeSpan startTimeSpan = new TimeSpan(DateTime.Now.Ticks);

            try
            {
                int pos = postion;
                int nLeft = size;
                while (IsReadingTimeout == true && nLeft != 0)
                {
                    if (CurrentSerialPort.BytesToRead > 0)
                    {
                        int rcount = 0;
                        if (CurrentSerialPort.BytesToRead > nLeft)
                        {
                            rcount = CurrentSerialPort.Read(rxBuffer, pos, nLeft);
                        }
                        else
                        {
                            rcount = CurrentSerialPort.Read(rxBuffer, pos, CurrentSerialPort.BytesToRead);
                        }

                        // A read covering all remaining bytes ends the loop; a shorter one
                        // advances the position. Example: size 12 with reads of 8 then 4 leaves
                        // nLeft 4 at pos + 8, then sets nLeft to 0.
                        if (nLeft > rcount)
                        {
                            nLeft -= rcount;
                            pos += rcount;
                        }
                        else if (rcount > 0)
                        {
                            nLeft = 0;
                        }
                    }

                    if (nLeft > 0)
                    {
                        TimeSpan nowTimeSpan = new TimeSpan(DateTime.Now.Ticks);
                        // The two-second limit is measured from entry, not from the last byte
                        // received.
                        if (nowTimeSpan.Subtract(startTimeSpan).TotalSeconds > 2)
                        {
                            IsReadingTimeout = false;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            catch
            {
                IsReadingTimeout = false;
            }

            return IsReadingTimeout;
        }

        /// <summary>
        /// Dispatches on WriteMessage: an ACK echoes the received OriginalMessage on the same
        /// channel, a device-info request goes out as its own frame, and any other value returns
        /// true without sending anything.
        /// </summary>
        private bool ProcessWriteMessage(StateMessage message)
        {
            PritatroIMPRESLogger.log.Info("ProcessWriteMessage-------->" + (DUC_MSG)message.WriteMessage);
            switch ((DUC_MSG)message.WriteMessage)
            {
                case DUC_MSG.MSG_ACK:
                    return SendACKMsg(message.Channel, (DUC_MSG)message.OriginalMessage);
                     
                case DUC_MSG.MSG_DEVICE_INFO:
                    return SendDeviceInfoMsg(message.Channel);
                    
                default:
                    return true;
            }
        }

        /// <summary>
        /// Returns false when no port is open or the write throws, including a write that exceeds
        /// the ten-second write timeout.
        /// </summary>
        private bool SendMsg(byte[] txBuffer, int txLength)
        {
            if (CurrentSerialPort == null) return false;

            try
            {
                CurrentSerialPort.Write(txBuffer, 0, txLength);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Frame: channel, length 6 as low then high byte, id 1, the acknowledged message id, then
        /// a CRC over those five bytes, six bytes in all to match the length.
        /// </summary>
        public  bool SendACKMsg(byte channel, DUC_MSG msg)
        {
            BytesBuilder TxData = new BytesBuilder();
            TxData.Add(channel);
            TxData.Add((byte)6);
            TxData.Add((byte)0);
            TxData.Add((byte)1);
            TxData.Add((byte)msg);

            byte Crc = CRCCalculate.CalculateCRC(TxData.GetBytes(), TxData.Length);
            TxData.Add(Crc);

            return SendMsg(TxData.GetBytes(), TxData.Length);
        }

        /// <summary>
        /// Same layout as the ACK frame without a payload: length 5, id 3, and a CRC over the first
        /// four bytes.
        /// </summary>
        public bool SendDeviceInfoMsg(byte channel)
        {
            BytesBuilder TxData = new BytesBuilder();
            TxData.Add(channel);
            TxData.Add((byte)5);
            TxData.Add((byte)0);
            TxData.Add((byte)3);

            byte Crc = CRCCalculate.CalculateCRC(TxData.GetBytes(), TxData.Length);
            TxData.Add(Crc);

            return SendMsg(TxData.GetBytes(), TxData.Length);
        }

        /// <summary>
        /// Both images are reset to 0xFF across all 0x20000 bytes before the start frame goes out
        /// on channel 0.
        /// </summary>
        public bool SendReprogramStartMsg()
        {
            for (int i=0; i<0x20000; i++)
            {
                usbImage[i] = 0xff;
                pocketImage[i] = 0xff;
            }
            byte[] txbuff = CommandEncoder.ReprogramStartCmd();
            return SendMsg(txbuff, txbuff.Length);
        }

        /// <summary>
        /// Resets the updater's write attempts and advances past every block that is entirely 0xFF,
        /// then sends the first non-blank one at the updater's TrunkNo and Address; returns false
        /// when NextBlk yields null before any non-blank block.
        /// </summary>
        public bool SendImage(ref DucUpdater updator)
        {
            updator.writeAttempt = 0;
            byte[] blk = updator.NextBlk();
            while (blk != null  && BlankCheck(blk, blk.Length))
                blk = updator.NextBlk();

            if (blk == null)
                return false;

            var Buff = CommandEncoder.DeviceWriteCmd(updator.TrunkNo, updator.Address, blk);
            return SendMsg(Buff, Buff.Length);
        }

        /// <summary>
        /// Sends the updater's current block again without advancing it or touching writeAttempt;
        /// returns false if there is no current block.
        /// </summary>
        public bool Resend(ref DucUpdater updator)
        {
            byte[] blk = updator.CurrentBlock();
            if (blk == null)
                return false;

            var Buff = CommandEncoder.DeviceWriteCmd(updator.TrunkNo, updator.Address, blk);
            return SendMsg(Buff, Buff.Length);
        }

        /// <summary>
        /// Checks from the end toward the start, down to byte 0.
        /// </summary>
        private bool BlankCheck(byte[] image, int len)
        {
            // Stops at the first byte that is not 0xFF, and a length of zero counts as blank.
            // Example: bytes FF 12 FF with len 3 check index 2 (blank), then index 1 (0x12), and
            // return false.
            bool bReturn = true;
            while (len > 0 && bReturn == true)
            {
                len--;
                bReturn = (image[len] == 0xff);
            }
            return bReturn;
        }
    }
}
