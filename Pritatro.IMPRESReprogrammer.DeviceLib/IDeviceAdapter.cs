namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public enum AdapterState
    {
        READY,
    }

    /// <summary>
    /// The serial line to one charger: opens it, reads frames as StateMessages and writes the
    /// message a StateMessage names.
    /// </summary>
    public interface IDeviceAdapter
    {
        string PortName { get; set; }
        /// <summary>
        /// The USB product id, such as "1602".
        /// </summary>
        string DeviceType { get; set; }
        string DeviceName { get; set; }
        AdapterState State { get; set; }
        /// <summary>
        /// Set when the device was announced with unknown information after its retries.
        /// </summary>
        bool hasUnknownId { get; set; }
        bool Open();
        void Close();
        /// <summary>
        /// The next frame as a StateMessage, or null when none is complete.
        /// </summary>
        object ReadMessage();
        bool WriteMessage(object message);
    }

    /// <summary>
    /// A state of a device's Context.
    /// </summary>
    public interface IState
    {
        void DoEntry(Context context);
        void DoExit(Context context);
        /// <summary>
        /// The device is stopped (its port already closed).
        /// </summary>
        void DoStop(Context context);
        void ProcessMessage(object message, Context context);
    }

    /// <summary>
    /// Builds a family's command frames.
    /// </summary>
    public interface IDeviceCommandEncoder
    {
        byte[] AckCmd(byte channel, byte MessageId);
        byte[] DeviceInfoCmd(byte channel);
        byte[] BatteryReadCmd(byte channel);
        byte[] BatteryWriteCmd(byte channel, string serialNumber, byte partId, ushort address, ushort size, BytesBuilder source, int sourceIndex);
        byte[] DeviceReadCmd(byte addr, int readAddr, short len);
        byte[] DeviceWriteCmd(byte addr, int wAddr, byte[] data);
        byte[] CloseCmd();
        byte[] ReprogramStartCmd();
    }
}
