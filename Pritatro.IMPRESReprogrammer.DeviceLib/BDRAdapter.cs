/*
 * Talks to a BDR-style adapter over a System.IO.Ports serial port. Open creates the port with
 * 10-second read and write timeouts. The Send methods build command frames with BytesBuilder, each
 * starting with a one-byte BDR_MSG code. ReadMessage polls for a reply, works out its length from
 * the first byte and wraps it in a StateMessage. The length of a flash read reply comes from
 * MessageLength, which only SendFlashWrite sets, and the updater methods reset or count read and
 * write attempts on the BDRUpdater they are given.
 */
using System;
using System.Threading;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;

using System.IO.Ports;

using Pritatro.IMPRESReprogrammer.Loggerlib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class BDRAdapter : IDeviceAdapter
    {
        //Current Serial Port
        private SerialPort CurrentSerialPort;
        /// <summary>
        /// Multiplied by 1000 for the port's millisecond timeouts; SendFlashWrite passes it to
        /// Thread.Sleep unscaled.
        /// </summary>
        private const int TIMEOUT_SECONDS = 10; //The official, specified timeout in the IMPRES specification
        /// <summary>
        /// Every reply is assembled in one buffer of this size, so no frame can exceed 1024 bytes.
        /// </summary>
        private const int BUFF_LENGTH = 1024; //The length of the data buffer is 1024 bytes
        /// <summary>
        /// Battery reply payload size; the whole frame is one byte longer because of the command
        /// code.
        /// </summary>
        private const int SIZEOF_BATTERY_DATA = 584; //The message length of battery reading
        /// <summary>
        /// Despite its name, true means a blocking read is still going on and, once ReadBlockMsg
        /// returns, that it finished in time.
        /// </summary>
        private bool IsReadingTimeout = false;
        /// <summary>
        /// Expected total length of a flash read reply, set to 7 plus the block size by
        /// SendFlashWrite and read by GetLengthByMsgType; it stays 0 until a write has been sent.
        /// </summary>
        private int MessageLength = 0;
        private string _PortName = string.Empty;

        public string PortName
        {
            get
            {
                return _PortName;
            }
            set
            {
                _PortName = value;
            }
        }

        public string DeviceType { get; set; }

        public AdapterState State { get; set; }

        private string _DeviceName;

        public string DeviceName
        {
            get
            {
                return _DeviceName;
            }
            set
            {
                _DeviceName = value;
            }
        }

        public bool hasUnknownId { get; set; }

        /// <summary>
        /// hasUnknownId starts false, and State keeps its default until Open succeeds.
        /// </summary>
        public BDRAdapter(string devicename, string portname)
        {
            DeviceName = devicename;
            PortName = portname;
            hasUnknownId = false;
        }

        public bool Open()
        {
            // An empty name fails at once without touching any existing port.
            if (PortName == string.Empty) return false;

            // An already open port is closed and disposed before a new one is made, and a failure
            // while closing aborts the open.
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
                // Marked READY only after the port opened; on failure the field goes back to null
                // so later reads and writes report failure.
                State = AdapterState.READY;
            }
            catch
            {
                CurrentSerialPort = null;
                return false;
            }

            return true;
        }

        public void Close()
        {
            // Resets the flag that keeps ReadBlockMsg polling.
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
        /// Returns null when no port is open, when no byte is waiting, or on any read error.
        /// Otherwise it blocks until the whole frame for the first byte's message type has arrived
        /// or ReadBlockMsg gives up.
        /// </summary>
        public object ReadMessage()
        {
            if (CurrentSerialPort == null)
                return null;

            byte[] rxBuffer = new byte[BUFF_LENGTH];
            int needed_length = 0;

            try
            {
                // Nonblocking check: with nothing buffered the method returns null at once instead
                // of waiting.
                if (CurrentSerialPort.BytesToRead >= 1)
                {
                    try
                    {
                        CurrentSerialPort.Read(rxBuffer, 0, 1);
                    }
                    catch
                    {
                        return null;
                    }

                    //Reading in all the bytes
                    if (rxBuffer[0] == (byte)BDR_MSG.MSG_DEVICE_INFO)
                    {
                        //read the next 7 bytes(at most)
                        if (CurrentSerialPort.BytesToRead + 1 >= 8)
                        {
                            // When the first eight bytes are already buffered they are read
                            // directly; otherwise ReadBlockMsg waits for them.
                            CurrentSerialPort.Read(rxBuffer, 1, 7);
                        }
                        else if (!ReadBlockMsg(7, 1, rxBuffer))
                        {
                            return null;
                        }

                        // Device info replies vary in length: the position of the first zero byte
                        // among bytes 1 to 7 fixes the total.
                        int index = 0;
                        for (int i = 1; i <= 7; i++)
                        {
                            if (rxBuffer[i] == 0x00)
                            {
                                index = i;
                                break;
                            }
                        }

                        // With no zero byte in that range the frame cannot be sized, so it is
                        // dropped and its remaining bytes stay in the port buffer.
                        if (index == 0) return null;

                        // For example, a zero at index 3 gives 27 bytes, so 19 more are read into
                        // offset 8 after the eight already held.
                        needed_length = index + 24;

                        if (CurrentSerialPort.BytesToRead + 8 >= needed_length)
                        {
                            CurrentSerialPort.Read(rxBuffer, 8, needed_length - 8);
                        }
                        else if (!ReadBlockMsg(needed_length - 8, 8, rxBuffer))
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // Other types have fixed lengths that include the command byte. An unknown
                        // type yields 0, the count of -1 then makes Read throw, and the outer
                        // catch returns null.
                        needed_length = GetLengthByMsgType((BDR_MSG)rxBuffer[0]);

                        if (CurrentSerialPort.BytesToRead + 1 >= needed_length)
                        {
                            CurrentSerialPort.Read(rxBuffer, 1, needed_length - 1);
                        }
                        else if (!ReadBlockMsg(needed_length - 1, 1, rxBuffer))
                        {
                            return null;
                        }
                    }

                    //generate state message
                    StateMessage message = new StateMessage();
                    // The command byte becomes DeviceMessage; which part of the frame is kept as
                    // payload depends on the type.
                    message.DeviceMessage = rxBuffer[0];
                    message.DeviceName = this.DeviceName;

                    if (message.DeviceMessage == (byte)BDR_MSG.MSG_BATT_READ)
                    {
                        // Battery data drops the command byte and keeps exactly 584 bytes.
                        message.RecvBuffer.Add(rxBuffer, 1, SIZEOF_BATTERY_DATA);
                        message.RecvLength = SIZEOF_BATTERY_DATA;
                    }
                    else if (message.DeviceMessage == (byte)BDR_MSG.MSG_FLASH_READ)
                    {
                        // Flash read data skips the 7-byte header that MessageLength also counts,
                        // leaving a block of the size last written.
                        message.RecvBuffer.Add(rxBuffer, 7, needed_length - 7);
                        message.RecvLength = needed_length - 7;
                    }
                    else
                    {
                        // All other replies keep the whole frame, command byte included.
                        message.RecvBuffer.Add(rxBuffer, 0, needed_length);
                        message.RecvLength = needed_length;
                    }

                    return message;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public bool WriteMessage(object message)
        {
            if (message == null)
                return false;
            // Anything that is not a StateMessage is rejected with false before dispatch.
            StateMessage sm = message as StateMessage;
            if (sm == null)
                return false;
            return ProcessWriteMessage(sm);
        }

        /// <summary>
        /// Polls the port every 100 ms and copies whatever is buffered into rxBuffer from postion
        /// onward until size bytes have arrived. Returns true on completion, or at once when size
        /// is 0 or less, and false once more than 2 seconds pass or a read throws.
        /// </summary>
        private bool ReadBlockMsg(int size, int postion, byte[] rxBuffer)
        {
            IsReadingTimeout = true;
            if (size <= 0) return true;

            TimeSpan start = new TimeSpan(DateTime.Now.Ticks);
            try
            {
                int pos = postion;
                while (IsReadingTimeout && size != 0)
                {
                    if (CurrentSerialPort.BytesToRead > 0)
                    {
                        int count = 0;
                        // Reads at most the remaining count so that bytes of a following frame
                        // stay in the port buffer.
                        if (CurrentSerialPort.BytesToRead > size)
                        {
                            count = CurrentSerialPort.Read(rxBuffer, pos, size);
                        }
                        else
                        {
                            count = CurrentSerialPort.Read(rxBuffer, pos, CurrentSerialPort.BytesToRead);
                        }

                        // Example: size 7 at position 1 with 3 bytes waiting leaves size 4 at
                        // position 4; a later pass with 5 waiting reads 4 and ends the loop.
                        if (size > count)
                        {
                            size -= count;
                            pos += count;
                        }
                        else if (count > 0)
                        {
                            size = 0;
                        }
                    }
                    if (size > 0)
                    {
                        TimeSpan end = new TimeSpan(DateTime.Now.Ticks);
                        // The 2-second limit is measured from entry, not from the last byte
                        // received, and is checked only while bytes are still missing.
                        if (end.Subtract(start).TotalSeconds > 2)
                        {
                            IsReadingTimeout = false;
                        }
                        Thread.Sleep(100);
                    }
                }
            }
            catch
            {
                IsReadingTimeout = false;
            }

            // The flag doubles as the result: still true means all bytes arrived in time.
            return IsReadingTimeout;
        }

        /// <summary>
        /// Returns the full frame length in bytes, command byte included. FLASH_READ uses the
        /// length saved by the last SendFlashWrite, and unknown types give 0.
        /// </summary>
        private int GetLengthByMsgType(BDR_MSG msg)
        {
            int length = 0;

            switch (msg)
            {
                case BDR_MSG.MSG_FAULT:
                case BDR_MSG.MSG_BATT_INSERTED:
                case BDR_MSG.MSG_BATT_REMOVED:
                case BDR_MSG.MSG_ACK:
                    length = 1;
                    break;

                case BDR_MSG.MSG_DEVICE_INFO:
                    length = 30; //Microcontroller type (2 bytes); Revision type (2 bytes); Software version (3 bytes); Hardware version (3 bytes); Programmer version (3 bytes); Serial Number (14 bytes); Status of Adapter (1 byte)
                    break;

                case BDR_MSG.MSG_BATT_READ:
                    // 585 in all: the battery payload plus the command byte.
                    length = SIZEOF_BATTERY_DATA + 1;
                    break;

                case BDR_MSG.MSG_LED_SET:
                    length = 3;
                    break;

                case BDR_MSG.EMPTY:
                    length = 6;
                    break;

                case BDR_MSG.MSG_BATT_WRITE:
                    length = 6;
                    break;

                case BDR_MSG.MSG_FLASH_READ:
                    length = MessageLength;
                    break;

                case BDR_MSG.MSG_FLASH_WRITE:
                    length = 7;
                    break;

                default:
                    length = 0;
                    break;
            }

            return length;
        }

        /// <summary>
        /// Only DEVICE_INFO and ACK requests send anything; every other code is logged and reported
        /// as success without touching the port.
        /// </summary>
        private bool ProcessWriteMessage(StateMessage message)
        {
            PritatroIMPRESLogger.log.Info("ProcessWriteMessage-------->" + (BDR_MSG)message.WriteMessage);
            switch ((BDR_MSG)message.WriteMessage)
            {
                case BDR_MSG.MSG_DEVICE_INFO:
                    return SendAdapterInfoMsg();
                case BDR_MSG.MSG_ACK:
                    return SendACKMsg();
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Returns false when no port is open or the write throws, which includes a write timing
        /// out after 10 seconds.
        /// </summary>
        private bool SendMsg(byte[] txBuffer, int txLength)
        {
            if (CurrentSerialPort == null) return false;
            try
            {
                CurrentSerialPort.Write(txBuffer, 0, txLength);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts a fresh read of the updater's current block: the attempt counter is reset, and
        /// nothing is sent when there is no current block.
        /// </summary>
        public bool ReadImage(ref BDRUpdater updater)
        {
            updater.readAttempt = 0;
            if (updater.CurrentBlock == null)
                return false;

            // Address and Segment are narrowed to 32 and 16 bits for the frame.
            return SendFlashRead((uint)updater.Address, (ushort)updater.Segment);
        }

        public bool SendFlashRead(uint address, ushort size) //only size 64 and 512 are supported.
        {
            // The frame holds the command byte, the address and the size; ReadMessage parses the
            // reply as MSG_FLASH_READ.
            BytesBuilder builder = new BytesBuilder();
            builder.Add((byte)BDR_MSG.MSG_FLASH_READ);
            builder.Add(address);
            builder.Add(size);

            return SendMsg(builder.GetBytes(), builder.Length);
        }

        /// <summary>
        /// Advances the updater with NextBlk and sends that block; a null block means nothing is
        /// left, and false is returned.
        /// </summary>
        public bool SendImage(ref BDRUpdater updater)
        {
            updater.writeAttempt = 0;
            byte[] txImage = updater.NextBlk();

            if (txImage == null)
                return false;

            return SendFlashWrite((uint)updater.Address, (ushort)updater.Segment, txImage);
        }

        public bool SendFlashWrite(uint address, ushort size, byte[] data)
        {
            BytesBuilder builder = new BytesBuilder();
            builder.Add((byte)BDR_MSG.MSG_FLASH_WRITE);
            builder.Add(address);
            builder.Add(size);
            builder.Add(data);

            bool isSent = SendMsg(builder.GetBytes(), builder.Length);

            //Save message length
            MessageLength = 7 + size;

            if (isSent)
            {
                // Pauses 10 milliseconds, since Sleep takes milliseconds.
                System.Threading.Thread.Sleep(TIMEOUT_SECONDS);
            }

            return isSent;
        }

        public bool SendEraseSector(byte sector)
        {
            BytesBuilder builder = new BytesBuilder();
            builder.Add((byte)BDR_MSG.MSG_FLASH_ERASE);
            builder.Add(sector);

            bool isSent = SendMsg(builder.GetBytes(), builder.Length);

            if (isSent)
            {
                // Waits 3 seconds after a successful erase send before returning to the caller.
                System.Threading.Thread.Sleep(3000);
            }

            return isSent;
        }

        public bool SendACKMsg()
        {
            BytesBuilder builder = new BytesBuilder();
            builder.Add((byte)BDR_MSG.MSG_ACK);
            int size = 1;

            // Sends exactly the one command byte.
            return SendMsg(builder.GetBytes(), size);
        }

        public bool SendAdapterInfoMsg()
        {
            BytesBuilder builder = new BytesBuilder();
            builder.Add((byte)BDR_MSG.MSG_DEVICE_INFO);
            int size = 1;

            return SendMsg(builder.GetBytes(), size);
        }

        /// <summary>
        /// Retries the current block without advancing the updater and counts the attempt;
        /// CurrentBlock comes from an earlier SendImage.
        /// </summary>
        public bool ResendImage(ref BDRUpdater updater)
        {
            if (updater.CurrentBlock == null)
                return false;

            updater.writeAttempt++;

            return SendFlashWrite((uint)updater.Address, (ushort)updater.Segment, updater.CurrentBlock);
        }

        public bool RereadImage(ref BDRUpdater updater)
        {
            // The attempt is counted even when there is no block to read.
            updater.readAttempt++;

            if (updater.CurrentBlock == null)
                return false;

            return SendFlashRead((uint)updater.Address, (ushort)updater.Segment);
        }

        public bool SendReset()
        {
            BytesBuilder builder = new BytesBuilder();
            builder.Add((byte)BDR_MSG.MSG_RESET);

            return SendMsg(builder.GetBytes(), builder.Length);
        }
    }
}
