/*
 * Talks to a GEN2 device over one serial port in two separate ways. The first is framed messaging
 * through a .NET SerialPort. Open configures the port, WriteMessage sends a StateMessage through
 * ProcessWriteMessage to a builder that frames and sends it, and ReadMessage turns incoming frames
 * back into StateMessage objects. CTS changes reach CurrentSerialPort_PinChanged, which can move
 * the device's Context into an attention state, and two public flags record which side holds the
 * attention line. The second way is a raw Win32 handle, opened by PortOpen and released by
 * CloseHandle, that runs a reprogramming sequence with TxMsg and RxMsg. SiliconSignature must run
 * before Erase, Program and Verify, because only it sets LastAddrCodeFlash, which all three loop
 * up to; while it is zero they send nothing.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class GEN2Adapter : IDeviceAdapter
    {
        /// <summary>
        /// Builds the read and write frames for SendVerificationStartMsg, SendImage and Resend;
        /// SendReprogramStartMsg casts it back to its concrete type.
        /// </summary>
        private IDeviceCommandEncoder CommandEncoder = new GEN2CommandEncoder();

        /// <summary>
        /// Used by the messaging path only; the reprogramming path works through m_hPort instead.
        /// Null before Open, after a failed Open and after Close.
        /// </summary>
        private SerialPort CurrentSerialPort = null;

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

        private string _DeviceName;
        public string DeviceName
        {
            get { return _DeviceName; }
            set { _DeviceName = value; }
        }

        private string _SerialNumber = string.Empty;
        public string SerialNumber
        {
            get
            {
                return _SerialNumber;
            }
            set
            {
                _SerialNumber = value;
            }
        }

        public string DeviceType
        {
            get;
            set;
        }

        public AdapterState State
        {
            get;
            set;
        }

        public bool hasUnknownId { get; set; }

        /// <summary>
        /// True while ReadBlockMsg is still waiting for bytes, and that method's result. Clearing
        /// it from another method makes a running poll loop stop at its next check.
        /// </summary>
        private bool IsReadingTimeout = false;

        public bool IsChargerPresent;

        public GEN2Adapter(string devicename, string portname, string serial)
        {
            DeviceName = devicename;
            PortName = portname;
            SerialNumber = serial;
            hasUnknownId = false;
        }

        /// <summary>
        /// Returns false without touching the port when no port name is set. An open port object is
        /// disposed and replaced, while a closed one is reused with fresh settings. State becomes
        /// READY only when configuration and opening succeed.
        /// </summary>
        public bool Open()
        {
            if (PortName == string.Empty)
            {
                return false;
            }
            // A failure while closing the old port leaves it in place and reports false.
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

            try
            {
                if (CurrentSerialPort == null)
                {
                    CurrentSerialPort = new SerialPort();
                }
                CurrentSerialPort.PortName = PortName;
                CurrentSerialPort.BaudRate = 38400;
                CurrentSerialPort.StopBits = StopBits.Two;
                CurrentSerialPort.ReadTimeout = TIMEOUT_SECONDS * 1000;
                CurrentSerialPort.WriteTimeout = TIMEOUT_SECONDS * 1000;
                // A port object kept from an earlier Open has the handler already.
                CurrentSerialPort.PinChanged -= new SerialPinChangedEventHandler(CurrentSerialPort_PinChanged);
                CurrentSerialPort.PinChanged += new SerialPinChangedEventHandler(CurrentSerialPort_PinChanged);
                // A closed port gets infinite read and write timeouts before opening, replacing
                // the 10-second values set just above.
                if (!CurrentSerialPort.IsOpen)
                {
                    CurrentSerialPort.ReadTimeout = SerialPort.InfiniteTimeout;
                    CurrentSerialPort.WriteTimeout = SerialPort.InfiniteTimeout;
                    CurrentSerialPort.Open();
                }
                State = AdapterState.READY;
            }
            catch
            {
                // Dropping the object on failure makes the next Open build a new SerialPort.
                CurrentSerialPort = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the same named port as a raw Win32 handle for the reprogramming sequence. The
        /// result depends only on setting the baud rate; the handle from CreateFile is stored
        /// without being checked.
        /// </summary>
        public bool PortOpen()
        {
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("Open Port :" + PortName);
            if (PortName == string.Empty)
            {
                return false;
            }

            // The \\.\ device-namespace prefix lets CreateFile open port names of any number, not
            // only COM1 to COM9.
            string portPath = string.Format("\\\\.\\{0}", PortName);
            //GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING
            m_hPort = Gen2EntryAPIHelper.CreateFile(portPath, 0xC0000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
            // Asks for input and output buffers of BUFF_LENGTH bytes each, the same size as the
            // flash blocks that Erase walks through.
            Gen2EntryAPIHelper.SetupComm(m_hPort, BUFF_LENGTH, BUFF_LENGTH);
            return Gen2Entry_SetPCBaudRateAPI(38400);
        }

        public void Close()
        {
            // Done first, and even with no port, so that a ReadBlockMsg poll still running ends.
            IsReadingTimeout = false;
            if (CurrentSerialPort != null)
            {
                if (CurrentSerialPort.IsOpen)
                {
                    try
                    {
                        // Drops RTS before closing so the device does not see the attention line
                        // still held. Any exception is swallowed, and the port field may then stay
                        // set.
                        Release_Attention_Line();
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
        /// Returns null when nothing usable is waiting. The frame layout is destination, source,
        /// length low byte, length high byte, message id, payload and a one-byte CRC. The length
        /// counts the whole frame, header included. A valid frame must be addressed to destination
        /// 0, the same value sent frames carry in their second byte. Because every frame is parsed
        /// into the shared rxBuffer, calls must not overlap.
        /// </summary>
        public object ReadMessage()
        {
            if (CurrentSerialPort == null) 
            {
                return null;
            }

            byte rxChecksum = 0;
            int rxLength = 0;

            try
            {
                rxBuffer[1] = 0;
                rxBuffer[3] = 0;
                // Fewer than four buffered bytes means the header is not complete yet, so the
                // method returns null and reads nothing.
                if (CurrentSerialPort.BytesToRead >= 4)
                {
                    CurrentSerialPort.Read(rxBuffer, 0, 4);

                    //Response format X,0,L,H,[D],[C] ... L+H*256=sizeof([D],[C]) X:Dest SN ==> rxBuffer[0], L ==> rxBuffer[2],H==>rxBuffer[3]
                    rxLength = rxBuffer[3];
                    rxLength <<= 8;
                    // Example: header bytes 00 01 06 00 give 0 shifted left by 8, plus 6, so
                    // rxLength is 6. The code then reads two more bytes into positions 4 and 5 and
                    // checks the CRC of bytes 0 to 4 against byte 5.
                    rxLength += rxBuffer[2];

                    // Rejects lengths beyond the 1024-byte buffer before any of them is read.
                    if (rxLength > rxBuffer.Length)
                    {
                        return null;
                    }

                    // If all the remaining bytes are already buffered, they are read at once.
                    // Otherwise ReadBlockMsg polls for up to about two seconds, and a timeout
                    // gives null.
                    if (CurrentSerialPort.BytesToRead + 4 >= rxLength)
                    {
                        if (rxLength >= 4)
                        {
                            CurrentSerialPort.Read(rxBuffer, 4, rxLength - 4);
                        }
                    }
                    else
                    {
                        if (!ReadBlockMsg(rxLength - 4, 4, rxBuffer))
                        {
                            return null;
                        }
                    }

                    //Validate checksum
                    rxChecksum = CRCCalculate.CalculateCRC(rxBuffer, rxLength - 1);
                    // Checked only after the whole frame is read, so a frame for another
                    // destination is still taken off the port before it is dropped.
                    if (rxBuffer[0] != 0)
                    {
                        return null;
                    }

                    // A CRC mismatch returns null through the final return below. Any exception,
                    // including an out-of-range index from a malformed length, also gives null.
                    if (rxChecksum == rxBuffer[rxLength - 1])
                    {
                        StateMessage message = new StateMessage();
                        message.destination_channel = rxBuffer[0];
                        message.source_channel = rxBuffer[1];
                        message.DeviceMessage = rxBuffer[4];
                        message.DeviceName = DeviceName;
                        // ProcessWriteMessage later echoes OriginalMessage in an ACK, so an ACK
                        // names the id that was received.
                        message.OriginalMessage = message.DeviceMessage;

                        // A battery response carries only its fixed-size data block, taken from
                        // the byte after the message id. Every other message keeps the whole raw
                        // frame.
                        if (message.DeviceMessage == (byte)GEN2_MSG.MSG_BATT_RESPONSE)
                        {
                            message.RecvBuffer.Add(rxBuffer, 5, SIZEOF_BATTERY_DATA);
                            message.RecvLength = SIZEOF_BATTERY_DATA;
                        }
                        else
                        {
                            message.RecvBuffer.Add(rxBuffer, 0, rxLength);
                            message.RecvLength = rxLength;
                        }
                        return message;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false for null or for anything that is not a StateMessage. Otherwise the result
        /// comes from the matching sender.
        /// </summary>
        public bool WriteMessage(object message)
        {
            if (message == null)
            {
                return false;
            }

            StateMessage stateMessage = message as StateMessage;
            if (stateMessage == null)
            {
                return false;
            }
            return ProcessWriteMessage(stateMessage);
        }

        public bool rts_status()
        {
            return CurrentSerialPort.RtsEnable;
        }

        /// <summary>
        /// True only when the port exists, is open and the device holds CTS high.
        /// </summary>
        public bool cts_asserted()
        {
            if (CurrentSerialPort != null && CurrentSerialPort.IsOpen)
            {
                if (CurrentSerialPort.CtsHolding)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Set while this side drives the attention line through RTS. While it is true, the
        /// PinChanged handler skips its charger logic.
        /// </summary>
        public bool FM_Using_Attention_Line = false;

        public bool get_fm_attention_line_status()
        {
            return FM_Using_Attention_Line;
        }

        /// <summary>
        /// Set when the PinChanged handler sees the device raise CTS, and cleared when CTS drops
        /// again.
        /// </summary>
        public bool Charger_Using_Attention_Line = false;

        public bool get_charger_attention_line_status()
        {
            return Charger_Using_Attention_Line;
        }

        public void set_fm_attention_line_status(bool status)
        {
            FM_Using_Attention_Line = status;
        }

        public void set_charger_attention_line_status(bool status)
        {
            Charger_Using_Attention_Line = status;
        }

        /// <summary>
        /// Acts only on CTS changes. A CTS rise on an open, READY port is treated as the device
        /// asking for attention. The handler waits a second and checks CTS again, so a shorter
        /// pulse sets the charger flag but starts nothing. The Sleep blocks the thread that raises
        /// the event for that second.
        /// </summary>
        public void CurrentSerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
  
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("CurrentSerialPort PinChanged Event.....");
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info(e.EventType);

            if (e.EventType == SerialPinChange.CtsChanged)
            {

                if (FM_Using_Attention_Line == false)
                {
                    // CTS falling while the charger holds the line ends the charger's claim and
                    // does nothing else.
                    if (Charger_Using_Attention_Line && !cts_asserted() )
                    {
                        Charger_Using_Attention_Line = false;
                        return;
                    }


                    if (CurrentSerialPort.IsOpen == true && State == AdapterState.READY && cts_asserted())
                    {
                        Charger_Using_Attention_Line = true;
                        // The flag is set before the wait, so a CTS drop during the second is
                        // handled as the release case above.
                        Thread.Sleep(1000);

                        if (cts_asserted())
                        {

                            // The device is found by this adapter's DeviceName, and the attention
                            // state is not entered while an upgrade is in progress.
                            Context context = DeviceModel.Instance().GetContextByName(this.DeviceName);
                           
                            if (context != null && !context.IsUpgradeInProgress )
                            {
                                context.SetState(new GEN2AttentionProcessState
                                {
                                    IsSendAttResponseMessage = true
                                });
                            }
                        }
                    }
                }
                else
                {
                    // While this side holds the line, a CTS change only clears the FM flag, and
                    // only if RTS has already been released.
                    if (CurrentSerialPort.RtsEnable == false && FM_Using_Attention_Line == true)
                    {
                        FM_Using_Attention_Line = false;
                    }
                }
            }
        }

        /// <summary>
        /// Every short frame built here is destination, a zero byte, a 16-bit length, the message
        /// id and a CRC over all bytes before it. The length 6 is the whole frame's byte count, the
        /// same total that ReadMessage reads back.
        /// </summary>
        public bool SendBatteryReadMsg(byte destination_channel)
        {
            BytesBuilder TXBuffer = new BytesBuilder();
            TXBuffer.Add(destination_channel);
            TXBuffer.Add((byte)0);
            TXBuffer.Add((Int16)6);
            TXBuffer.Add((byte)GEN2_MSG.MSG_BATT_READ);
            // The CRC is taken before the checksum byte is added, so it covers exactly the bytes
            // already in the buffer.
            byte Checksum = CRCCalculate.CalculateCRC(TXBuffer.GetBytes(), TXBuffer.Length);
            TXBuffer.Add(Checksum);
            return SendMsg(TXBuffer.GetBytes(), TXBuffer.Length);
        }

        /// <summary>
        /// One byte longer than the other short frames because it carries the id being
        /// acknowledged, so its length field is 7.
        /// </summary>
        public bool SendACKMsg(byte destination_channel, GEN2_MSG msg)
        {
            BytesBuilder TXBuffer = new BytesBuilder();
            TXBuffer.Add(destination_channel);
            TXBuffer.Add((byte)0);
            TXBuffer.Add((Int16)7);
            TXBuffer.Add((byte)GEN2_MSG.MSG_ACK);
            TXBuffer.Add((byte)msg);
            byte Checksum = CRCCalculate.CalculateCRC(TXBuffer.GetBytes(), TXBuffer.Length);
            TXBuffer.Add(Checksum);
            return SendMsg(TXBuffer.GetBytes(), TXBuffer.Length);
        }

        public bool SendPingMsg(byte destination_channel)
        {
            BytesBuilder TXBuffer = new BytesBuilder();
            TXBuffer.Add(destination_channel);
            TXBuffer.Add((byte)0);
            TXBuffer.Add((Int16)6);
            TXBuffer.Add((byte)GEN2_MSG.MSG_PING);
            byte Checksum = CRCCalculate.CalculateCRC(TXBuffer.GetBytes(), TXBuffer.Length);
            TXBuffer.Add(Checksum);
            return SendMsg(TXBuffer.GetBytes(), TXBuffer.Length);
        }

        public bool SendDeviceInfoMsg(byte destination_channel)
        {
            BytesBuilder TXBuffer = new BytesBuilder();
            TXBuffer.Add(destination_channel);
            TXBuffer.Add((byte)0);
            TXBuffer.Add((Int16)6);
            TXBuffer.Add((byte)GEN2_MSG.MSG_DEVICE_INFO);
            byte Checksum = CRCCalculate.CalculateCRC(TXBuffer.GetBytes(), TXBuffer.Length);
            TXBuffer.Add(Checksum);
            return SendMsg(TXBuffer.GetBytes(), TXBuffer.Length);
        }

        /// <summary>
        /// Opens the port if it is closed; an exception from that open is not caught here. The FM
        /// flag is set before RTS changes, so the PinChanged handler already sees this side as
        /// owner.
        /// </summary>
        public bool Set_Attention_Line()
        {
            if (CurrentSerialPort != null)
            {
                if (CurrentSerialPort.IsOpen == false)
                {
                    CurrentSerialPort.Open();
                }
                FM_Using_Attention_Line = true;
                //Set its signal low
                CurrentSerialPort.RtsEnable = true;

                return true;
            }
            return false;
        }

        public bool Release_Attention_Line()
        {
            if (CurrentSerialPort != null)
            {
                if (CurrentSerialPort.IsOpen == false)
                {
                    CurrentSerialPort.Open();
                }
                // Clearing the flag as well as RTS returns CTS handling to the charger logic in
                // the PinChanged handler.
                FM_Using_Attention_Line = false;
                //Set its signal to High
                CurrentSerialPort.RtsEnable = false;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Negates the byte sum, modulo 256, from startIndx through size inclusive, so size is an
        /// end index and not a count. Example: bytes 0x10 and 0x20 sum to 0x30, which gives 0xD0,
        /// and adding 0xD0 to the sum makes zero modulo 256. Erase and PV_SendCmdData use this for
        /// the raw path, while framed messages use CRCCalculate.
        /// </summary>
        private byte CalculateChecksum(byte[] pData, int startIndx, int size)
        {
            byte ChkSum = 0;
            for (int i = startIndx; i <= size; i++)
            {
                ChkSum -= pData[i];
            }

            return ChkSum;
        }

        public bool SendReset(byte destination_channel)
        {
            BytesBuilder TXBuffer = new BytesBuilder();
            TXBuffer.Add(destination_channel);
            TXBuffer.Add((byte)0);
            TXBuffer.Add((Int16)6);
            TXBuffer.Add((byte)GEN2_MSG.MSG_RESET);
            byte Checksum = CRCCalculate.CalculateCRC(TXBuffer.GetBytes(), TXBuffer.Length);
            TXBuffer.Add(Checksum);
            return SendMsg(TXBuffer.GetBytes(), TXBuffer.Length);
        }

        public bool SendReprogramStartMsg(byte destination_channel, int file_size)
        {
            // The cast succeeds because the field is set to a GEN2CommandEncoder when declared and
            // is not reassigned in this class.
            byte[] data = ((GEN2CommandEncoder)CommandEncoder).ReprogramStartCmd(destination_channel, file_size);
            return SendMsg(data, data.Length);
        }

        public bool SendVerificationStartMsg(ref GEN2Updater updator)
        {
            byte[] data = CommandEncoder.DeviceReadCmd(updator.PocketNo, updator.OriginalAddress, updator.DataLength());
            return SendMsg(data, data.Length);
        }

        /// <summary>
        /// Advances to the next hex line and sends it as a write command. The retry count is reset
        /// and the data array emptied first, so the updater starts the new line clean. False means
        /// either that no line remained or that the send failed.
        /// </summary>
        public bool SendImage(ref GEN2Updater updator)
        {
            updator.writeAttempt = 0;
            Array.Resize(ref updator.data, 0);
            bool hasLine = updator.NextHexLine();
            if (hasLine)
            {
                byte[] hexData = CommandEncoder.DeviceWriteCmd(updator.PocketNo, updator.OriginalAddress, updator.data);
                return SendMsg(hexData, hexData.Length);

            }
            return hasLine;
        }

        /// <summary>
        /// Sends the current line again without advancing, using the same pocket, address and data
        /// as the last SendImage.
        /// </summary>
        public bool Resend(ref GEN2Updater updator)
        {
            byte[] data = CommandEncoder.DeviceWriteCmd(updator.PocketNo, updator.OriginalAddress, updator.data);
            return SendMsg(data, data.Length);
        }

        /// <summary>
        /// Switches the device into its programming mode over the raw handle. The RESET and TOOL0
        /// lines are toggled in the order and with the waits noted, and the PC side then moves to
        /// 115200 baud. Each block runs only if the one before it succeeded.
        /// </summary>
        public bool SetReprogrammingMode()
        {
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("Mode Setting.");
            bool Status = false;
            //Rx response after RESET signal low, T=1ms
            byte[] MODSetLow = { 0x01, 0x00, 0x06, 0x00, 0xFF, 0x29 };
            byte[] MODSetLowResponse = { 0x00, 0x01, 0x07, 0x00, 0x01, 0xFF, 0xBA };
            byte[] rxData = new byte[16];

            //RESET signal low
            Status = SetResetLow();
            if (Status)
            {
                TxMsg(MODSetLow, (uint)MODSetLow.Length);

                //Recieve MODSetLowResponse
                Thread.Sleep(1000);
                RxMsg(rxData, (uint)rxData.Length);
            }

            if (Status)
            {
                //TOOL0 signal low, T=2s max
                Status = SetTOOL0Low();
                Thread.Sleep(1);

                //RESET signal high, T=3ms min
                Status &= SetResetHigh();
                Thread.Sleep(3);

                //TOOL0 signal high
                Status &= SetTOOL0High();
            }

            if (Status)
            {
                // PCBaud = 115200
                Status = Gen2Entry_SetPCBaudRateAPI(115200);
            }

            if (Status)
            {
                // Sends a single zero byte at the new baud rate, reusing the receive array as the
                // send buffer.
                rxData[0] = 0x00;
                Status = TxMsg(rxData, 1);
                Thread.Sleep(1);
            }

            return Status;
        }

        /// <summary>
        /// Sends the device command with a five-second wait before the reply is read.
        /// Short-circuiting &amp;&amp; means that after the first failed read or byte check,
        /// nothing further is sent or read.
        /// </summary>
        public bool SetBaudRate()
        {
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("Baud Setting.");
            bool Status = false;
            byte[] BRSetMode = { 0x01, 0x03, 0x9A, 0x00, 0x26, 0x3D, 0x03 };//38400
            byte[] BRSetModeAck = { 0x01, 0x01, 0x00, 0xFF, 0x03 };
            byte[] rxData = new byte[16];

            Status = TxMsg(BRSetMode, (uint)BRSetMode.Length);
            Thread.Sleep(5000);
            //Recieve BRSetModeScsAck
            if (Status)
            {
                //Rx Ack for 1) Commond, 2) Parameter, and 3) Status(Success or Fail)
                Status = RxMsg(rxData, 7) && rxData[2] == 0x06;
                // The acknowledgement frame is sent only after a good first reply, and its own
                // five-byte reply must pass the same check on byte 2.
                Status = Status && TxMsg(BRSetModeAck, (uint)BRSetModeAck.Length) && RxMsg(rxData, 5) && rxData[2] == 0x6;
            }

            return Status;
        }

        /// <summary>
        /// Reads a five-byte reply and then a 26-byte signature. Bytes 15 to 17 and 18 to 20 hold
        /// two 24-bit addresses, least significant byte first. Example: bytes FF FF 00 give
        /// 0x00FFFF, which is 65535. On failure the earlier limits stay in place and are still
        /// logged.
        /// </summary>
        public bool SiliconSignature()
        {
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("Micro Silicon Signature.");
            bool Status = false;
            byte[] SiSigCMD = { 0x01, 0x01, 0xC0, 0x3F, 0x03 };
            byte[] rxData = new byte[32];

            Gen2EntryAPIHelper.PurgeComm(m_hPort, 0x0008 | 0x0002);
            Status = TxMsg(SiSigCMD, (uint)SiSigCMD.Length);

            if (Status)
            {
                Thread.Sleep(5000);

                //Rx Ack 
                Status = RxMsg(rxData, 5) && rxData[2] == 0x06;

                Status = Status && RxMsg(rxData, 26);
            }

            if (Status)
            {
                LastAddrCodeFlash = ((uint)rxData[17] << 16) | ((uint)rxData[16] << 8) | ((uint)rxData[15]);
                LastAddrDataFlash = ((uint)rxData[20] << 16) | ((uint)rxData[19] << 8) | ((uint)rxData[18]);
            }

            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info(string.Format("LastAddrCodeFlash : {0}, LastAddrDataFlash : {1}", LastAddrCodeFlash, LastAddrDataFlash));

            return Status;
        }

        /// <summary>
        /// Sends one erase command per 1024-byte block from address 0 up to below
        /// LastAddrCodeFlash, and stops at the first failed reply. Example: with a limit of 65535,
        /// addresses 0 to 64512 give 64 commands, taking at least 6.4 seconds because of the 100 ms
        /// waits.
        /// </summary>
        public bool Erase()
        {
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("Erase Blocks.");
            bool Status = true;
            byte[] BlockErase = { 0x01, 0x04, 0x22, 0x00, 0x00, 0x00, 0x00, 0x03 };
            byte[] rxData = new byte[8];
            UInt32 Addr = 0;
            UInt32 addrMask = 0xFF;
            UInt32 addrbyte = 0;

            for (Addr = 0; Status && Addr < LastAddrCodeFlash; Addr += BUFF_LENGTH)
            {
                addrMask = 0xFF;
                // Splits the address into three bytes with a shifting mask. Example: 0x2400 gives
                // byte 3 = 0x00, byte 4 = 0x24 and byte 5 = 0x00.
                addrbyte = Addr & addrMask;
                BlockErase[3] = (byte)(addrbyte); //LSB
                addrMask = addrMask << 8;
                addrbyte = Addr & addrMask;
                BlockErase[4] = (byte)(addrbyte >> 8);
                addrMask = addrMask << 8;
                addrbyte = Addr & addrMask;
                BlockErase[5] = (byte)(addrbyte >> 16); //MSB (MSB is always zero).

                // The checksum covers the length byte through the address bytes, indices 1 to 5,
                // and is placed just before the final byte.
                BlockErase[6] = CalculateChecksum(BlockErase, 1, 5);

                rxData = new byte[8];
                Gen2EntryAPIHelper.PurgeComm(m_hPort, 0x0008 | 0x0004 | 0x0002 | 0x0001);
                Status = TxMsg(BlockErase, (uint)BlockErase.Length);

                Thread.Sleep(100);
                //Recieve response
                Status = RxMsg(rxData, 5) && rxData[2] == 0x06;
            }

            return Status;
        }

        /// <summary>
        /// Program and Verify differ only in the command byte. Only programming skips blank blocks
        /// and reads a final status reply.
        /// </summary>
        public bool Program(byte[] pData)
        {
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("Start Program.");
            return PV_SendCmdData(0x40, pData);
        }

        public bool Verify(byte[] pData)
        {
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("Start Verify.");
            return PV_SendCmdData(0x13, pData);
        }

        /// <summary>
        /// For programming, it finds each run of blocks that are not all 0xFF and sends a header
        /// giving its inclusive start and end addresses, then the run's data in 256-byte packets.
        /// Verify sends the range from 0 to LastAddrCodeFlash once. pData must reach at least the
        /// end of the last 1024-byte block touched; otherwise indexing throws here, uncaught.
        /// </summary>
        private bool PV_SendCmdData(byte Command, byte[] pData)
        {
           bool Status = true;
           byte[] Packet = { 0x01, 0x07, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x03 };
           byte[] dataPkt = new byte[256 + 4];
            byte CheckSum;
            uint StartAddr = 0;
            uint EndAddr = LastAddrCodeFlash;
            byte[] rxData = new byte[8];
          

            while (Status && StartAddr < LastAddrCodeFlash)
            {
                if (Command == 0x40)
                {
                    //skipping the blank blocks starting from StartAddr
                    while (StartAddr < LastAddrCodeFlash
                        && this.BlockIsBlank(pData, StartAddr))
                    {
                        StartAddr += BUFF_LENGTH;
                    }

                    //searching the end address of the non-blank blocks
                    EndAddr = StartAddr;
                    // Stops at the first blank block or at the limit, so EndAddr lands one block
                    // past the run.
                    while (EndAddr < LastAddrCodeFlash
                       && !this.BlockIsBlank(pData, EndAddr))
                    {
                        EndAddr += BUFF_LENGTH;
                    }

                    // Turns the exclusive end into the inclusive last address that the header
                    // carries. Example: blocks 0 and 1 filled and block 2 blank give StartAddr 0
                    // and EndAddr 2047.
                    EndAddr--;
                }

                // Ends the loop once no further non-blank run exists, since skipping blanks to the
                // limit leaves EndAddr below StartAddr.
                if (StartAddr >= EndAddr)
                {
                    break;
                }

                //Sending packet for the write reproccesing  or the verfy processing
                Packet[2] = Command; //Data comand
                Packet[3] = (byte)(StartAddr); //DataAddr LSB
                Packet[4] = (byte)(StartAddr >> 8);
                Packet[5] = (byte)(StartAddr >> 16); //MSB (MSB is always zero).
                Packet[6] = (byte)(EndAddr); //DataEndAddr LSB
                Packet[7] = (byte)(EndAddr >> 8);
                Packet[8] = (byte)(EndAddr >> 16); //MSB (MSB is always zero).
                // The header checksum covers indices 1 to 8: the length byte, the command and both
                // 24-bit addresses.
                Packet[9] = CalculateChecksum(Packet, 1, 8);

                Gen2EntryAPIHelper.PurgeComm(m_hPort, 0x0008 | 0x0004 | 0x0002 | 0x0001);
                Status = TxMsg(Packet, (uint)Packet.Length);

                Thread.Sleep(100);
                //Rx Ack for Program.
                if (Status)
                {
                    Status = RxMsg(rxData, 5) && rxData[2] == 0x06;
                }

                // Every data packet is a two-byte head, 256 data bytes, a checksum and a closing
                // byte, 260 bytes in all.
                dataPkt[0] = 0x02;
                dataPkt[1] = 0x00;
                dataPkt[256 + 3] = 0x17;
                for (uint i = StartAddr; Status && i <= EndAddr; i += 256)
                {
                    // The last packet of a run gets a different closing byte. Example: for EndAddr
                    // 2047 the test is i >= 1791, so only the packet at 1792, the eighth, is
                    // marked last.
                    if (i >= EndAddr - 256)
                    {
                        dataPkt[256 + 3] = 0x03;
                    }

                    for (int j = 0; j < 256; j++)
                    {
                        dataPkt[2 + j] = pData[i + j];
                    }

                    // The checksum covers index 1 through the last data byte, so the first byte
                    // and the closing byte are left out.
                    dataPkt[256 + 2] = CalculateChecksum(dataPkt, 1, 256 + 1);

                    Gen2EntryAPIHelper.PurgeComm(m_hPort, 0x0008 | 0x0004 | 0x0002 | 0x0001);
                    Status = TxMsg(dataPkt, (256 + 4));

                    Thread.Sleep(100);
                    //Rx Ack for Data
                    if (Status)
                    {
                        // Each data packet needs a six-byte reply with the expected value in both
                        // byte 2 and byte 3.
                        Status = RxMsg(rxData,6) && rxData[2] == 0x06 && rxData[3] == 0x06;
                    }
                }

                //Reciving Status
                if (Status && (Command == 0x40))
                {
                    Status = RxMsg(rxData, 5) && rxData[2] == 0x06;
                }
                // The next search starts just past this run's inclusive end.
                StartAddr = EndAddr + 1;
            }

            return Status;
        }

        //Setting Baud Rate for API
        public bool Gen2Entry_SetPCBaudRateAPI(int BaudRate)
        {
            bool Status = false;
            var dcb = new Gen2EntryAPIHelper.Dcb();

            // Win32 requires DCBLength to be set before GetCommState fills the structure.
            dcb.DCBLength = (uint)Marshal.SizeOf(dcb);
            Status = Gen2EntryAPIHelper.GetCommState(m_hPort, ref dcb);

            if (Status)
            {
                // Only the baud rate is changed; every other setting read from the port is written
                // back as it was.
                dcb.BaudRate = (uint)BaudRate;
                Status = Gen2EntryAPIHelper.SetCommState(m_hPort, ref dcb);
            }

            return Status;
        }

        //RESET signal low
        public bool SetResetLow()
        {
            // Drives RTS on the raw handle, the same pin that Set_Attention_Line drives through
            // SerialPort.
            return Gen2EntryAPIHelper.EscapeCommFunction(m_hPort, Gen2EntryAPIHelper.ExtendedFunctions.SETRTS);
        }

        //RESET signal high
        public bool SetResetHigh()
        {
            return Gen2EntryAPIHelper.EscapeCommFunction(m_hPort, Gen2EntryAPIHelper.ExtendedFunctions.CLRRTS);
        }

        //Transmit data
        public bool TxMsg(byte[] msg, uint size)
        {
            bool ok = Gen2EntryAPIHelper.WriteFile(m_hPort, msg, size, out BytesWritten, ref lpOverlapped);
            // A partial write counts as a failure even when WriteFile itself succeeds.
            if (ok) ok = (BytesWritten == size);
            return (ok);
        }

        //Recieve data
        public bool RxMsg(byte[] msg, uint size)
        {
            // Returns only ReadFile's success flag. The byte count goes to BytesRead, so callers
            // judge a reply by its content bytes.
            return Gen2EntryAPIHelper.ReadFile(m_hPort, msg, (UInt32)size, out BytesRead, IntPtr.Zero);
        }

        //TOOL0 signal low 1ms<Tdelay<2s
        public bool SetTOOL0Low()
        {
            // TOOL0 is driven by the break state of the transmit line.
            return Gen2EntryAPIHelper.EscapeCommFunction(m_hPort, Gen2EntryAPIHelper.ExtendedFunctions.SETBREAK);
        }

        //TOOL0 signal high
        public bool SetTOOL0High()
        {
            return Gen2EntryAPIHelper.EscapeCommFunction(m_hPort, Gen2EntryAPIHelper.ExtendedFunctions.CLRBREAK);
        }

        public void CloseHandle()
        {
            try
            {
                Gen2EntryAPIHelper.PurgeComm(this.m_hPort, 0x0008 | 0x0004 | 0x0002 | 0x0001);
                // Skips closing when the handle is the Win32 invalid-handle value, -1. m_hPort
                // keeps its value afterwards.
                if (this.m_hPort != new IntPtr(-1))
                {
                    Gen2EntryAPIHelper.CloseHandle(m_hPort);
                }
            }
            catch (Exception ex)
            {
                Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Reads exactly size more bytes into rxBuffer from postion onward, polling every 100 ms.
        /// Returns true once all have arrived and false after about two seconds or on an exception.
        /// Example: size 10 with 4 bytes waiting reads 4, leaving 6 to read from index postion+4; a
        /// later pass with 6 waiting sets size to 0 and returns true.
        /// </summary>
        private bool ReadBlockMsg(int size, int postion, byte[] rxBuffer)
        {
            IsReadingTimeout = true;

            // Nothing to wait for counts as success, with the flag already set true.
            if (size <= 0)
            {
                return true;
            }

            TimeSpan startTimeSpan = new TimeSpan(DateTime.Now.Ticks);
            try
            {
                int index = postion;
                // The loop also ends when Close clears the flag from another thread.
                while (IsReadingTimeout == true && size != 0)
                {
                    if (CurrentSerialPort.BytesToRead > 0)
                    {
                        int hasReadSize = 0;
                        // Never reads past the bytes still missing, so a following frame stays in
                        // the port buffer.
                        if (CurrentSerialPort.BytesToRead > size)
                        {
                            hasReadSize = CurrentSerialPort.Read(rxBuffer, index, size);
                        }
                        else
                        {
                            hasReadSize = CurrentSerialPort.Read(rxBuffer, index, CurrentSerialPort.BytesToRead);
                        }

                        if (size > hasReadSize)
                        {
                            size -= hasReadSize;
                            index += hasReadSize;
                        }
                        else
                        {
                            // A read that returns zero bytes leaves size unchanged, so the loop
                            // keeps polling until the timeout.
                            if (hasReadSize > 0)
                            {
                                size = 0;
                            }
                        }
                    }

                    if (size > 0)
                    {
                        TimeSpan nowTimeSpan = new TimeSpan(DateTime.Now.Ticks);
                        // The timeout counts from the first call, not from the last byte received,
                        // so a slow but steady stream still fails after two seconds.
                        if (nowTimeSpan.Subtract(startTimeSpan).TotalSeconds > 2)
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
            return IsReadingTimeout;
        }

        /// <summary>
        /// Writes through SerialPort on the messaging path. A missing port or any write exception
        /// gives false.
        /// </summary>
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

        /// <summary>
        /// Sends the frame or line change matching WriteMessage. Ids with no case here send nothing
        /// and still return true.
        /// </summary>
        private bool ProcessWriteMessage(StateMessage message)
        {
            Pritatro.IMPRESReprogrammer.Loggerlib.PritatroIMPRESLogger.log.Info("ProcessWriteMessage-------->" + (GEN2_MSG)message.WriteMessage);
            switch ((GEN2_MSG)message.WriteMessage)
            {
                case GEN2_MSG.MSG_ACK:
                    {
                        return SendACKMsg(message.destination_channel, (GEN2_MSG)message.OriginalMessage);
                    }
                case GEN2_MSG.MSG_DEVICE_INFO:
                    {
                        return SendDeviceInfoMsg(message.destination_channel);
                    }
                case GEN2_MSG.MSG_BATT_READ:
                    {
                        return SendBatteryReadMsg(message.destination_channel);
                    }
                case GEN2_MSG.MSG_SET_ATTENTION:
                    {
                        return Set_Attention_Line();
                    }
                case GEN2_MSG.MSG_RELEASE_ATTENTION:
                    {
                        return Release_Attention_Line();
                    }
                case GEN2_MSG.MSG_PING:
                    return SendPingMsg(message.destination_channel);
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// True only when all BUFF_LENGTH bytes from offset are 0xFF. The scan stops at the first
        /// other byte, and pBlock must hold offset plus 1024 bytes.
        /// </summary>
        private bool BlockIsBlank(byte[] pBlock, uint offset)
        {
            bool isBlank = true;
            for (int i = 0; isBlank && (i < BUFF_LENGTH); i++)
            {
                if (pBlock[offset + i] != 0xFF)
                {
                    isBlank = false;
                }
            }
            return isBlank;
        }

        /// <summary>
        /// Shared frame buffer for ReadMessage and ReadBlockMsg; its size also sets the largest
        /// frame ReadMessage will take.
        /// </summary>
        public byte[] rxBuffer = new byte[BUFF_LENGTH];

        /// <summary>
        /// Raw handle for the reprogramming path, set by PortOpen and released by CloseHandle.
        /// </summary>
        private IntPtr m_hPort = IntPtr.Zero;
        /// <summary>
        /// Both limits stay zero until SiliconSignature succeeds.
        /// </summary>
        private UInt32 LastAddrCodeFlash;
        private UInt32 LastAddrDataFlash;

        /// <summary>
        /// Used for the SerialPort read and write timeouts in milliseconds, 10 × 1000.
        /// </summary>
        const int TIMEOUT_SECONDS = 10;
        /// <summary>
        /// Serves as the receive buffer size, the Win32 buffer size in SetupComm and the block step
        /// for Erase and BlockIsBlank.
        /// </summary>
        const int BUFF_LENGTH = 1024;
        /// <summary>
        /// The number of payload bytes ReadMessage keeps from a battery response.
        /// </summary>
        const int SIZEOF_BATTERY_DATA = 584;
        /// <summary>
        /// Output targets for ReadFile and WriteFile; only BytesWritten is checked, in TxMsg.
        /// </summary>
        private UInt32 BytesRead;
        private UInt32 BytesWritten;
        private NativeOverlapped lpOverlapped;
    }
}
