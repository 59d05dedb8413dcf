/*
 * Builds the byte frames sent to the device, each laid out as a channel or address byte, a 16-bit
 * length counting the whole frame, a command id, any payload, and a CRC from CRCCalculate over
 * everything before it. The ids are 1 for ACK, 3 device info, 5 battery read, 6 device read, 7
 * device write, 8 close and 9 reprogram start. Close and reprogram start always use channel 0.
 * DUCAdapter uses it for the reprogram-start and block-write frames.
 */
using System.Text;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;


namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class DUCCommandEncoder : IDeviceCommandEncoder
    {
        
        /// <summary>
        /// Length 6 counts the channel, the two length bytes, the id, the acknowledged message id
        /// and the CRC.
        /// </summary>
        public byte[] AckCmd(byte channel, byte MessageId)
        {
            
            BytesBuilder commandBytes = new BytesBuilder();
            commandBytes.Add(channel);
            commandBytes.Add((short)6);
            commandBytes.Add((byte)1);
            commandBytes.Add(MessageId);
            // The CRC is taken over the builder's bytes so far, so it has to be computed before
            // the CRC byte itself is appended.
            byte scrc = CRCCalculate.CalculateCRC(commandBytes, commandBytes.Length);
            commandBytes.Add(scrc);
            return commandBytes.GetBytes();
        }

        public byte[] DeviceInfoCmd(byte channel)
        {
            BytesBuilder commandBytes = new BytesBuilder();
            commandBytes.Add(channel);
            commandBytes.Add((short)5);
            commandBytes.Add((byte)3);
            byte scrc = CRCCalculate.CalculateCRC(commandBytes, commandBytes.Length);
            commandBytes.Add(scrc);
            return commandBytes.GetBytes();
        }

        public byte[] BatteryReadCmd(byte channel)
        {

            BytesBuilder commandBytes = new BytesBuilder();
            commandBytes.Add(channel);
            commandBytes.Add((short)5);
            commandBytes.Add((byte)5);
            byte scrc = CRCCalculate.CalculateCRC(commandBytes, commandBytes.Length);
            commandBytes.Add(scrc);
            return commandBytes.GetBytes();
        }

        public byte[] BatteryWriteCmd(byte channel, string serialNumber,
            byte partId, ushort address, ushort size, BytesBuilder source, int sourceIndex)
        {
            return null;
        }

        /// <summary>
        /// Length 12 counts the address byte, the length field, id 6, a zero byte, the read
        /// address, the requested length and the CRC.
        /// </summary>
        public byte[] DeviceReadCmd(byte addr, int readAddr, short len)
        {

            BytesBuilder commandBytes = new BytesBuilder();
            commandBytes.Add(addr);
            commandBytes.Add((short)(12));
            commandBytes.Add((byte)6);
            commandBytes.Add((byte)0);
            commandBytes.Add(readAddr);
            commandBytes.Add(len);
            byte scrc = CRCCalculate.CalculateCRC(commandBytes, commandBytes.Length);
            commandBytes.Add(scrc);
            return commandBytes.GetBytes();
        }


        /// <summary>
        /// The length adds the data to the same fixed 12 as a read frame: a 64-byte block gives 12
        /// + 64 = 76, and the data count is repeated after the write address.
        /// </summary>
        public byte[] DeviceWriteCmd(byte addr, int wAddr, byte[] data )
        {
            
            BytesBuilder commandBytes = new BytesBuilder();
            commandBytes.Add(addr);
            commandBytes.Add((short)(12 + data.Length));
            commandBytes.Add((byte)7);
            commandBytes.Add((byte)0);
            commandBytes.Add(wAddr);
            commandBytes.Add((short)data.Length);
            commandBytes.Add(data);
            byte scrc = CRCCalculate.CalculateCRC(commandBytes, commandBytes.Length);
            commandBytes.Add(scrc);
            return commandBytes.GetBytes();
        }

        /// <summary>
        /// Takes no channel and always addresses channel 0; length 5 with no payload.
        /// </summary>
        public byte[] CloseCmd()
        {
            BytesBuilder commandBytes = new BytesBuilder();
            commandBytes.Add((byte)0);
            commandBytes.Add((short)5);
            commandBytes.Add((byte)8);
            byte scrc = CRCCalculate.CalculateCRC(commandBytes, commandBytes.Length);
            commandBytes.Add(scrc);
            return commandBytes.GetBytes();
        }

        public byte[] ReprogramStartCmd()
        {
            BytesBuilder commandBytes = new BytesBuilder();
            commandBytes.Add((byte)0);
            commandBytes.Add((short)5);
            commandBytes.Add((byte)9);
            byte scrc = CRCCalculate.CalculateCRC(commandBytes, commandBytes.Length);
            commandBytes.Add(scrc);
            return commandBytes.GetBytes();
        }
    }

}
