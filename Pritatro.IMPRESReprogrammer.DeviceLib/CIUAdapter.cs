/*
 * Talks to a CIU device over a serial port using frames that start with a channel byte, a 16-bit
 * total length stored low byte first and a message id; the frames built here end with a CRC byte.
 * Open must succeed before ReadMessage or the send methods do anything. ReadMessage polls for one
 * frame and turns it into a StateMessage, while WriteMessage maps an outgoing StateMessage to an
 * ACK or device-info frame. Reprogramming uses SendReprogramStartMsg, then SendImage and Resend
 * with a CiuUpdater that supplies the blocks, through frames built by CIUCommandEncoder.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using System;
using System.IO.Ports;
using System.Threading;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Golbal function of CIU device's serial port. Opening serial port and 
    /// Read or write data from/to CIU device.
    /// </summary>
    public class CIUAdapter : IDeviceAdapter
    {
        /// <summary>
        /// Used for both the read and write timeouts of the port, in seconds, so 10 becomes 10000
        /// ms.
        /// </summary>
        private const int TIMEOUT_SECONDS = 10;
        /// <summary>
        /// Size of the receive buffer; a length field larger than this makes the port read throw,
        /// which ReadMessage catches and turns into null.
        /// </summary>
        private const int BUFF_LENGTH = 1024;
        /// <summary>
        /// Payload size copied into the StateMessage for MSG_BATT_READ frames, counted from offset
        /// 4, past the header.
        /// </summary>
        private const int SIZEOF_BATTERY_DATA = 584;
        private string _PortName = string.Empty;
        public string PortName { get { return _PortName; } set { _PortName = value; } }
        public string DeviceType { get; set; }
        public AdapterState State { get; set; }


        private string _DeviceName;
        public string DeviceName { get { return _DeviceName; } set { _DeviceName = value; } }


        private SerialPort CurrentSerialPort = null; //Serial port to read and write
        
        /// <summary>
        /// True only while ReadBlockMsg is waiting; clearing it, whether by Close or by the
        /// 2-second limit, ends that wait.
        /// </summary>
        private bool IsReadingTimeout = false; //Mark Timeout
       
        /// <summary>
        /// Both 128 KiB buffers are filled with 0xFF by SendReprogramStartMsg.
        /// </summary>
        private byte[] USBImage = new byte[131072];
        private byte[] PocketImage = new byte[131072];


        private int MessageLength = 0; //Received Message Length
        /// <summary>
        /// Builds the reprogram-start and data-write frames; the ACK and device-info frames are
        /// assembled inline below.
        /// </summary>
        private IDeviceCommandEncoder CommandEncoder = new CIUCommandEncoder(); // Commmand Encoder

        public bool hasUnknownId {get;set;}
        public CIUAdapter(string devicename, string portname) { 
            DeviceName = devicename;
            PortName = portname;
            this.hasUnknownId = false;
        }

        /// <summary>
        /// Open serial port, for read and write data
        /// </summary>
        /// <returns>succeed or failed</returns>
        public bool Open()
        {
            // An empty name fails at once, before any existing port is touched.
            if (PortName == string.Empty)
            {
                return false;
            }
            // An already open port is closed and disposed first, so the new SerialPort can claim
            // the name; if closing throws, Open returns false.
            if (CurrentSerialPort != null && CurrentSerialPort.IsOpen)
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
            CurrentSerialPort = new SerialPort();
            CurrentSerialPort.PortName = PortName;
            CurrentSerialPort.ReadTimeout = TIMEOUT_SECONDS * 1000;
            CurrentSerialPort.WriteTimeout = TIMEOUT_SECONDS * 1000;
            try
            {
                CurrentSerialPort.Open();
                // READY is set only after the port opens; a failed open leaves State as it was and
                // the port field null.
                State = AdapterState.READY;
            }
            catch
            {
                CurrentSerialPort = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Close opened serial port
        /// </summary>
        public void Close()
        {
            // Clearing the flag also ends a ReadBlockMsg loop that is still polling.
            IsReadingTimeout = false;
            if (CurrentSerialPort != null && CurrentSerialPort.IsOpen)
            {
                try
                {
                    CurrentSerialPort.Close();
                    CurrentSerialPort.Dispose();
                    CurrentSerialPort = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Read message from serial port. Must Block until Read message completely
        /// </summary>
        /// <returns>Actual message read from serial port</returns> 
        public object ReadMessage()
        {
            // Before Open, or after a failed one, there is no port and nothing is read.
            if (CurrentSerialPort == null)
            {
                return null;
            }

            byte[] readBuffer = new byte[BUFF_LENGTH];
            int length = 0;
            try
            {
                readBuffer[1] = 0;
                readBuffer[3] = 0;
                // The 4-byte header (channel, length low, length high, message id) must already be
                // buffered; otherwise null is returned and nothing is consumed, so the caller can
                // poll again.
                if (CurrentSerialPort.BytesToRead >= 4)
                {
                    CurrentSerialPort.Read(readBuffer, 0, 4);
                    // The length is little-endian and counts the whole frame, header included.
                    // Example: bytes 1 and 2 holding 0x2C and 0x01 give 0x01*256 + 0x2C = 300,
                    // which leaves 296 bytes to read after the header.
                    length = readBuffer[2];
                    length <<= 8;
                    length += readBuffer[1];
                    // If the rest of the frame is already buffered, it is read in one call;
                    // otherwise ReadBlockMsg waits about 2 seconds, and a frame that does not
                    // complete in time yields null.
                    if ((CurrentSerialPort.BytesToRead + 4) >= length)
                    {
                        CurrentSerialPort.Read(readBuffer, 4, length - 4);
                    }
                    else
                    {
                        if (!ReadBlockMsg(length - 4, 4, readBuffer))
                            return null;
                    }
                    StateMessage stateMsg = new StateMessage();
                    // The channel byte also serves as the pocket number, and OriginalMessage keeps
                    // the received id so an ACK can echo it back.
                    stateMsg.Channel = readBuffer[0];
                    stateMsg.DeviceMessage = readBuffer[3];
                    stateMsg.DeviceName = DeviceName;
                    stateMsg.PocketNumber = readBuffer[0];
                    stateMsg.OriginalMessage = stateMsg.DeviceMessage;
                    // Battery data is stored without its header and is always 584 bytes, whatever
                    // the length field says; any other frame is stored whole, header included.
                    if (stateMsg.DeviceMessage == (int)CIU_MSG.MSG_BATT_READ)
                    {
                        stateMsg.RecvBuffer.Add(readBuffer, 4, SIZEOF_BATTERY_DATA);
                        stateMsg.RecvLength = SIZEOF_BATTERY_DATA;
                    }
                    else
                    {
                        stateMsg.RecvBuffer.Add(readBuffer, 0, length);
                        stateMsg.RecvLength = length;
                    }
                    return stateMsg;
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
        /// Write message to serial port.
        /// </summary>
        /// <param name="message">Actual message to be written to serial port</param>
        /// <returns>succeed or failed</returns>
        public bool WriteMessage(object message)
        {
            // Null or non-StateMessage input returns false before any port access.
            if (message == null)
            {
                return false;
            }

            StateMessage msg = message as StateMessage;
            if (msg == null)
            {
                return false;
            }
            return ProcessWriteMessage(msg);
        }


        /*!
        * \brief
        * CIU Device Read Block Serial Port Message.
        * 
        * \note
        * Device Must Read Message Complete.
        * 
        */
        private bool ReadBlockMsg(int size, int postion, byte[] rxBuffer)
        {
            // The flag starts true, meaning still waiting, and it is also the return value, so
            // true reports that every requested byte arrived; a size of 0 or less returns true at
            // once.
            IsReadingTimeout = true;
            if (size <= 0)
            {
                return true;
            }
            // Elapsed time is measured from this single tick count, so the limit covers the whole
            // wait rather than each poll.
            TimeSpan TimeStart = new TimeSpan(DateTime.Now.Ticks);
            try
            {
                int pos = postion;
                while (IsReadingTimeout && (size > 0))
                {
                    if (CurrentSerialPort.BytesToRead > 0)
                    {
                        int retSize = 0;
                        // The read never asks for more than is still needed, so bytes of a
                        // following frame stay in the port buffer.
                        if (CurrentSerialPort.BytesToRead > size)
                        {
                            retSize = CurrentSerialPort.Read(rxBuffer, pos, size);
                        }
                        else
                        {
                            retSize = CurrentSerialPort.Read(rxBuffer, pos, CurrentSerialPort.BytesToRead);
                        }
                        if (size > retSize)
                        {
                            size -= retSize;
                            pos += retSize;
                        }
                        else
                        {
                            if (retSize > 0)
                            {
                                size = 0;
                            }
                        }
                    }
                    if (size > 0)
                    {
                        TimeSpan TimeNow = new TimeSpan(DateTime.Now.Ticks);
                        // More than 2 seconds without completing the frame ends the loop with
                        // false; since the thread sleeps 100 ms between checks, the actual wait
                        // can reach about 2.1 seconds.
                        if ((TimeNow.Subtract(TimeStart).TotalSeconds) > 2)
                        {
                            IsReadingTimeout = false;
                        }
                        Thread.Sleep(100);
                    }
                }             
            }
            catch
            {
                // Any port exception counts as a failed read.
                IsReadingTimeout = false;
            }
            return IsReadingTimeout;
        }

        private bool ProcessWriteMessage(StateMessage message)
        {
            PritatroIMPRESLogger.log.Info("ProcessWriteMessage-------->" + (CIU_MSG)message.WriteMessage);
            // Only ACK and DEVICE_INFO produce output; any other WriteMessage value returns true
            // without writing.
            switch ((CIU_MSG)message.WriteMessage)
            {
                case CIU_MSG.MSG_ACK:
                    return SendACKMsg(message.Channel, (CIU_MSG)message.OriginalMessage);

                case CIU_MSG.MSG_DEVICE_INFO:
                    return SendDeviceInfoMsg();

                default:
                    return true;
            }
        }

        /*!
        * \brief
        * Send Message To The CIU Device.
        * 
        * \note
        * Device Can Receive The Command Message.
        * 
        */
        private bool SendMsg(byte[] txBuffer, int txLength)
        {
            if (CurrentSerialPort == null)
            {
                return false;
            }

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

        /*!
        * \brief
        * Send ACK Message To The CIU Device.
        * 
        * \note
        * Device Message ACK.
        * 
        */
        public bool SendACKMsg(byte channel, CIU_MSG msg)
        {
            // Frame layout: channel, length 6 as 0x06 0x00 (low byte first), message id 0x01, the
            // id being acknowledged, then a CRC over those five bytes, for six bytes in total.
            BytesBuilder bb = new BytesBuilder();
            bb.Add(channel);
            bb.Add((byte)0x06);
            bb.Add((byte)0x00);
            bb.Add((byte)0x01);
            bb.Add((byte)msg);
            byte crc = CRCCalculate.CalculateCRC(bb.GetBytes(), bb.Length);
            bb.Add(crc);
            
            return this.SendMsg(bb.GetBytes(), bb.Length);
        }

        /*!
        * \brief
        * Send CIU_MSG_DEVICE_INFO Message To The CIU Device.
        * 
        * \note
        * Device Message
        * 
        */
        public bool SendDeviceInfoMsg()
        {
            // Same layout without a payload: channel 0, length 5, id 0x03 and the CRC over the
            // first four bytes.
            BytesBuilder bb = new BytesBuilder();
            bb.Add((byte)0);
            bb.Add((byte)0x05);
            bb.Add((byte)0x00);
            bb.Add((byte)0x03);
            byte crc = CRCCalculate.CalculateCRC(bb.GetBytes(), bb.Length);
            bb.Add(crc);
           
            return this.SendMsg(bb.GetBytes(), bb.Length);
        }


        /*!
        * \brief
        * Send CIU_MSG_PROGRAM_START_REQUEST Message To The CIU Device.
        * 
        * \note
        * Device Message
        * 
        */
        public bool SendReprogramStartMsg()
        {
            // Both image buffers are reset to 0xFF, the value BlankCheck treats as empty, before
            // the start command is sent.
            for (int i = 0; i < 131072; i++)
            {
                USBImage[i] = 0xFF;
                PocketImage[i] = 0xFF;
            }
            byte[] cmd = CommandEncoder.ReprogramStartCmd();
            return this.SendMsg(cmd, cmd.Length);
        }

        /*!
        * \brief
        * Send CIU_MSG_REPROGRAM_DATA_BLOCK Message To The CIU Device.
        * 
        * \note
        * Device Message
        * 
        */
        public bool SendImage(ref CiuUpdater updator)
        {
            // The write retry counter restarts for each new block; Resend leaves it unchanged.
            updator.writeAttempt = 0;
            byte[] tmp = updator.NextBlk();
            // Blocks made only of 0xFF bytes are skipped without sending, so the device receives
            // only blocks that hold data; a zero-length block also counts as blank.
            while (null != tmp && this.BlankCheck(tmp, tmp.Length))
            {
                tmp = updator.NextBlk();
            }
            // Running out of blocks while skipping returns false and sends nothing.
            if (tmp == null)
            {
                return false;
            }

            // TrunkNo and Address are read after NextBlk, so they describe the block actually
            // sent.
            byte[] buff = CommandEncoder.DeviceWriteCmd(updator.TrunkNo, updator.Address, tmp);
            return this.SendMsg(buff, buff.Length);
        }

        /*!
        * \brief
        * Resend CIU_MSG_REPROGRAM_DATA_BLOCK Message To The CIU Device.
        * 
        * \note
        * Device Resend Message
        * 
        */
        public bool Resend(ref CiuUpdater updator)
        {
            // The current block is sent again at the same address without advancing the updater.
            byte[] tmp = updator.CurrentBlock();
            if (tmp == null)
            {
                return false;
            }

            byte[] buff = CommandEncoder.DeviceWriteCmd(updator.TrunkNo, updator.Address, tmp);
            return this.SendMsg(buff, buff.Length);
        }


        /*!
        * \brief
        * Check The Image Is Blank.
        * 
        * \note
        * Device Check Image Is Blank.
        * 
        */
        private bool BlankCheck(byte[] image, int len)
        {
            // The scan runs from the end and stops at the first byte that is not 0xFF; an empty
            // array counts as blank.
            bool blank = true;
            // Every byte down to index 0 is checked.
            while (len > 0 && blank)
            {
                len--;
                blank = (image[len] == 0xFF);
            }
            return blank;
        }

       
    }
}
