using Pritatro.IMPRESReprogrammer.CommonUtilsLib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// GEN2 command encoder
    /// </summary>
    class GEN2CommandEncoder : IDeviceCommandEncoder
    {
        /// <summary>
        /// Single-channel variant is not supported by this encoder and always returns null, so
        /// callers must check the result before sending.
        /// </summary>
        public byte[] AckCmd(byte channel, byte MessageId)
        {
            return null;
        }

        public byte[] AckCmd(byte destination_channel, byte source_channel, byte MessageId)
        {
            BytesBuilder bytesBuilder = new BytesBuilder();
            // Destination channel
            bytesBuilder.Add(destination_channel);
            // Source channel
            bytesBuilder.Add(source_channel);
            // Length: the whole packet, CRC included
            bytesBuilder.Add((short)0x0007);
            // AcK type
            bytesBuilder.Add((byte)0x01);
            // Message 
            bytesBuilder.Add(MessageId);
            //  CRC
            byte crc = CRCCalculate.CalculateCRC(bytesBuilder, bytesBuilder.Length);
            // Add the crc to the as the last byte
            bytesBuilder.Add(crc);
            // Return the byte builder
            return bytesBuilder.GetBytes();
            
        }

        /// <summary>
        /// Returns null like every single-channel overload here; only the two-channel overload
        /// builds a packet.
        /// </summary>
        public byte[] DeviceInfoCmd(byte channel)
        {
            return null;
        }

        /// <summary>
        /// The length field counts the whole packet including the CRC: 1 + 1 + 2 + 1 + 1 = 6.
        /// </summary>
        public byte[] DeviceInfoCmd(byte destination_channel, byte source_channel)
        {
            BytesBuilder bytesBuilder = new BytesBuilder();
            // destination channel
            bytesBuilder.Add(destination_channel);
            // source channel
            bytesBuilder.Add(source_channel);
            // Length
            bytesBuilder.Add((short)0x0006);
            // Message Id
            bytesBuilder.Add((byte)0x03);
            //  CRC
            byte crc = CRCCalculate.CalculateCRC(bytesBuilder, bytesBuilder.Length);
            // Add the crc to the as the last byte
            bytesBuilder.Add(crc);
            // Return the byte builder
            return bytesBuilder.GetBytes();
        }

        /// <summary>
        /// Unsupported here and always returns null; use the two-channel overload instead.
        /// </summary>
        public byte[] BatteryReadCmd(byte channel)
        {
            return null;
        }

        /// <summary>
        /// Same 6-byte layout as the device info packet, differing only in message id 0x05.
        /// </summary>
        public byte[] BatteryReadCmd(byte destination_channel, byte source_channel)
        {
            BytesBuilder bytesBuilder = new BytesBuilder();
            // Destination channel
            bytesBuilder.Add(destination_channel);
            // Source channel
            bytesBuilder.Add(source_channel);
            // Length
            bytesBuilder.Add((short)0x0006);
            // Message Id
            bytesBuilder.Add((byte)0x05);
            //  CRC
            byte crc = CRCCalculate.CalculateCRC(bytesBuilder, bytesBuilder.Length);
            // Add the crc to the as the last byte
            bytesBuilder.Add(crc);
            // Return the byte builder
            return bytesBuilder.GetBytes();

        }

        /// <summary>
        /// Battery writes are not encoded by this class, so this always returns null.
        /// </summary>
        public byte[] BatteryWriteCmd(byte channel, string serialNumber, byte partId, ushort address, ushort size,BytesBuilder source,int sourceIndex)
        {
            return null;
        }

        /// <summary>
        /// No close packet exists for this encoder, so this always returns null.
        /// </summary>
        public byte[] CloseCmd()
        {
            return null;
        }

        /// <summary>
        /// Device Read Command
        /// </summary>
        /// [Destination Channel](1)+[Source Channel](1)+[Length](2)+[Message Id](1)+[Reserved](1)+[Address](4)+[Data Length](2)+[CRC](1)
        public byte[] DeviceReadCmd(byte addr, int readAddr, short len)
        {
            // The source channel is always 0 here, unlike the two-channel commands where the
            // caller supplies it.
            BytesBuilder data = new BytesBuilder();
            // Destination Channel
            data.Add(addr);
            // Source Channel
            data.Add((byte)0);
            // Length   Destination Channel + Source Channel + Length + Message Id + Reserved + Address + Data Length + CRC
            data.Add((short)0x0D);
            // message Id
            data.Add((byte)6);
            // Reserved
            data.Add((byte)0);
            // Set the Address
            data.Add(readAddr);
            // Data length
            data.Add(len);
            // Calculate CRC value
            byte crc = CRCCalculate.CalculateCRC(data, data.Length);
            // The CRC covers every byte added so far, so it must be appended last; adding anything
            // after it would leave the checksum stale.
            data.Add(crc);
            return data.GetBytes();
        }

        /// <summary>
        /// Device Write Command
        /// </summary>
        /// [Destination Channel](1)+[Source Channel](1)+[Length](2)+[Message Id](1)+[Reserved](1)+[Address](4)+[Data Length](2)+[Data(0...Data Length)](?)+[Checksum](1)
        public byte[] DeviceWriteCmd(byte addr,int wAddr, byte[] data)
        {
            // A null data array throws at data.Length before anything is built.
            BytesBuilder bytesBuilder = new BytesBuilder();
            // destination channel
            bytesBuilder.Add(addr);
            // Source channel
            bytesBuilder.Add((byte)0);
            // Destination Channel + Source Channel + Length + Message Id + Reserved + Address + Data Length + Data(0...Data Length) + CRC < Fixed for every write cmd
            bytesBuilder.Add((short)(13 + data.Length));
            //  Message Id
            bytesBuilder.Add((byte)0x07);
            // Reserved
            bytesBuilder.Add((byte)0x00);
            // set address
            bytesBuilder.Add(wAddr);
            // Data length 
            bytesBuilder.Add((short)(data.Length));
            // Add the data
            bytesBuilder.Add(data);
            // Get the crc value
            byte crc = CRCCalculate.CalculateCRC(bytesBuilder, bytesBuilder.Length);
            // The CRC is computed over header and payload, so the payload must be fully added
            // before this point.
            bytesBuilder.Add(crc);
            return bytesBuilder.GetBytes();
        }

        /// <summary>
        /// Reporgram Start Cmd 
        /// </summary>
        public byte[] ReprogramStartCmd()
        {
            return null;
        }

        /// <summary>
        ///  Reprogram Start Command with destination channel and file size
        /// </summary>
        public byte[] ReprogramStartCmd(byte destination_channel, int file_size)
        {
            // The length is fixed at 10 because the file size is always a 4-byte int: 1 + 1 + 2 +
            // 1 + 4 + 1 = 10.
            BytesBuilder bytesBuilder = new BytesBuilder();
            // destination channel
            bytesBuilder.Add(destination_channel);
            // Source channel
            bytesBuilder.Add((byte)0);
            // Destination Channel + Source Channel + Length + Message Id + File size + CRC < total 10 bytes
            bytesBuilder.Add((short)0x0A);
            //  Message Id
            bytesBuilder.Add((byte)0x09);
            // add the file size
            bytesBuilder.Add(file_size);
            // Get the CRC value
            byte crc = CRCCalculate.CalculateCRC(bytesBuilder, bytesBuilder.Length);
            // The CRC goes last and covers the file size as well as the header.
            bytesBuilder.Add(crc);
            return bytesBuilder.GetBytes();
        }

        /// <summary>
        ///  Ping Cmd
        /// </summary>
        public byte[] PingStartCmd(byte destination_channel, byte source_channel)
        {
            // The length is fixed at 6 because the packet has no payload: 1 + 1 + 2 + 1 + 1.
            BytesBuilder bytesBuilder = new BytesBuilder();
            // destination channel
            bytesBuilder.Add(destination_channel);
            // Source channel
            bytesBuilder.Add(source_channel);
            // Destination Channel + Source Channel + Length + Message Id + CRC < total 6 bytes
            bytesBuilder.Add((short)0x06);
            //  Message Id
            bytesBuilder.Add((byte)0xFE);
            // Get the CRC value
            byte crc = CRCCalculate.CalculateCRC(bytesBuilder, bytesBuilder.Length);
            bytesBuilder.Add(crc);
            return bytesBuilder.GetBytes();
        }
    }
}
