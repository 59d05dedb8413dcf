using Pritatro.IMPRESReprogrammer.CommonUtilsLib;


namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Encoder of CIU device. Implement commands sent to CIU device
    /// </summary>
    public class CIUCommandEncoder : IDeviceCommandEncoder
    {
        /*!
        * \brief
        * Device Response Ack Message To Host.
        * 
        * \note
        * Send Data To OTAF Frameword.Response From Device.
        * 
        */
        public byte[] AckCmd(byte channel, byte MessageId)
        {
            BytesBuilder bc = new BytesBuilder();
            bc.Add(channel);
            // The 16-bit length covers the whole frame including the CRC: 6 bytes here.
            bc.Add((short)6);
            bc.Add((byte)0x01);
            bc.Add(MessageId);
            // The CRC covers every byte added so far and is appended last.
            byte crc = CRCCalculate.CalculateCRC(bc, bc.Length);
            bc.Add(crc);
            return bc.GetBytes();
        }


        /*!
        * \brief
        * Send Message To The CIU Device.
        * 
        * \note
        * Set Device Enter Reprogram Mode.
        * 
        */
        public byte[] DeviceInfoCmd(byte channel)
        {
            BytesBuilder bc = new BytesBuilder();
            bc.Add(channel);
            bc.Add((short)5);
            bc.Add((byte)0x03);
            byte crc = CRCCalculate.CalculateCRC(bc, bc.Length);
            bc.Add(crc);
            return bc.GetBytes();
        }


        public byte[] BatteryReadCmd(byte channel)
        {
            BytesBuilder bc = new BytesBuilder();
            bc.Add(channel);
            bc.Add((short)5);
            bc.Add((byte)0x05);
            byte crc = CRCCalculate.CalculateCRC(bc, bc.Length);
            bc.Add(crc);
            return bc.GetBytes();
        }

        /*!
        * \brief
        * Send Battery Message To The CIU Device.
        * 
        * \note
        * Set CIU-G Battery Lock or UnLock.
        * 
        */
        public byte[] BatteryWriteCmd(byte channel, string serialNumber,
            byte partId, ushort address, ushort size, BytesBuilder source, int sourceIndex)
        {
            // Battery write is not implemented for CIU, so this always returns null.
            return null;
        }

        /*!
        * \brief
        * Send Message To The CIU Device.
        * 
        * \note
        * Read Device Data Of Command.
        * 
        */
        public byte[] DeviceReadCmd(byte addr, int readAddr, short len)
        {
            BytesBuilder bc = new BytesBuilder();
            bc.Add(addr);
            // Twelve bytes: 1 channel, 2 length, 1 id, 1 pad, 4 address, 2 length and 1 CRC.
            bc.Add((short)12);
            bc.Add((byte)0x06);
            bc.Add((byte)0x00);

            bc.Add(readAddr);
            bc.Add(len);
            byte crc = CRCCalculate.CalculateCRC(bc, bc.Length);
            bc.Add(crc);
            
            return bc.GetBytes();
        }

        /*!
        * \brief
        * Send Message To The CIU Device.
        * 
        * \note
        * Write Data To The CIU Device.
        * 
        */
        public byte[] DeviceWriteCmd(byte addr, int wAddr, byte[] data)
        {
            BytesBuilder bc = new BytesBuilder();
            bc.Add(addr);
            // The frame length is the 12-byte fixed part plus the payload. For example, a 256-byte
            // block gives 268.
            bc.Add((short)(12 + data.Length));
            bc.Add((byte)0x07);
            bc.Add((byte)0x00);
            bc.Add(wAddr);
            // The payload length is written as 16 bits, so blocks must stay below 32768 bytes.
            bc.Add((short)data.Length);
            bc.Add(data);
            byte crc = CRCCalculate.CalculateCRC(bc, bc.Length);
            bc.Add(crc);

            return bc.GetBytes();
        }

        public byte[] CloseCmd()
        {
            BytesBuilder bc = new BytesBuilder();
            bc.Add((byte)0x00);
            bc.Add((short)5);
            bc.Add((byte)0x08);
            byte crc = CRCCalculate.CalculateCRC(bc, bc.Length);
            bc.Add(crc);
            return bc.GetBytes();
        }

        public byte[] ReprogramStartCmd()
        {
            BytesBuilder bc = new BytesBuilder();
            bc.Add((byte)0x00);
            bc.Add((short)5);
            bc.Add((byte)0x09);
            byte crc = CRCCalculate.CalculateCRC(bc, bc.Length);
            bc.Add(crc);
            return bc.GetBytes();
        }
    }
}
