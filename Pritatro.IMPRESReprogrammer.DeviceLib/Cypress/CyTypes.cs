/*
 * Managed mirrors of the USB-serial library's status codes, enums and structures, so P/Invoke
 * calls can pass them with the field order and sizes the native side expects. The enums take their
 * values from implicit numbering from zero, so member order is part of the binary contract. The
 * structs use sequential layout so that each field sits at its native offset.
 */
using System.Runtime.InteropServices;

namespace Cypress
{
    /// <summary>
    /// Types of the Cypress USB-serial library (CyUSBSerial.h), laid out as the library declares
    /// them.
    /// </summary>
    public enum CY_RETURN_STATUS
    {
        /// <summary>
        /// Each error value is its position in this list, for example CY_ERROR_ACCESS_DENIED is 1
        /// and CY_ERROR_IO_TIMEOUT is 11, so inserting or reordering members changes which native
        /// status each name maps to.
        /// </summary>
        CY_SUCCESS = 0,
        CY_ERROR_ACCESS_DENIED,
        CY_ERROR_DRIVER_INIT_FAILED,
        CY_ERROR_DEVICE_INFO_FETCH_FAILED,
        CY_ERROR_DRIVER_OPEN_FAILED,
        CY_ERROR_INVALID_PARAMETER,
        CY_ERROR_REQUEST_FAILED,
        CY_ERROR_DOWNLOAD_FAILED,
        CY_ERROR_FIRMWARE_INVALID_SIGNATURE,
        CY_ERROR_INVALID_FIRMWARE,
        CY_ERROR_DEVICE_NOT_FOUND,
        CY_ERROR_IO_TIMEOUT,
        CY_ERROR_PIPE_HALTED,
        CY_ERROR_BUFFER_OVERFLOW,
        CY_ERROR_INVALID_HANDLE,
        CY_ERROR_ALLOCATION_FAILED,
        CY_ERROR_I2C_DEVICE_BUSY,
        CY_ERROR_I2C_NAK_ERROR,
        CY_ERROR_I2C_ARBITRATION_ERROR,
        CY_ERROR_I2C_BUS_ERROR,
        CY_ERROR_I2C_BUS_BUSY,
        CY_ERROR_I2C_STOP_BIT_SET,
        CY_ERROR_STATUS_MONITOR_EXIST,
    }

    /// <summary>
    /// The serial block an interface belongs to; the manufacturer block carries the serial name.
    /// </summary>
    public enum CY_DEVICE_SERIAL_BLOCK
    {
        /// <summary>
        /// SerialBlock_SCB0 is 0, SerialBlock_SCB1 is 1 and SerialBlock_MFG is 2, by order.
        /// </summary>
        SerialBlock_SCB0 = 0,
        SerialBlock_SCB1,
        SerialBlock_MFG,
    }

    /// <summary>
    /// Values run from 0 to 3 in declaration order, so CY_UART_FLOW_CONTROL_ALL is 3.
    /// </summary>
    public enum CY_FLOW_CONTROL_MODES
    {
        CY_UART_FLOW_CONTROL_DISABLE = 0,
        CY_UART_FLOW_CONTROL_DSR,
        CY_UART_FLOW_CONTROL_RTS_CTS,
        CY_UART_FLOW_CONTROL_ALL,
    }

    /// <summary>
    /// Fixed-size inline arrays keep the four 256-byte name buffers and the two five-int arrays
    /// inside the struct itself, so it marshals as one block and must be accessed in unsafe code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CY_DEVICE_INFO
    {
        public ushort Vid;
        public ushort Pid;
        public byte NumInterfaces;
        public fixed byte ManufacturerName[256];
        public fixed byte ProductName[256];
        public fixed byte SerialName[256];
        public fixed byte DeviceFriendlyName[256];
        public fixed int DeviceType[5];
        public fixed int DeviceClass[5];
        public CY_DEVICE_SERIAL_BLOCK DeviceBlock;
    }

    /// <summary>
    /// DataWidth is a single byte between BaudRate and the int fields, so sequential layout pads
    /// three bytes after it to keep StopBits four-byte aligned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CY_UART_CONFIG
    {
        public uint BaudRate;
        public byte DataWidth;
        public int StopBits;
        public int ParityMode;
        public int IsDropOnRxErrors;
    }

    /// <summary>
    /// Buffer is a raw pointer, so the memory it names must stay fixed (pinned or unmanaged) and
    /// hold at least Length bytes for as long as a native call uses this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CY_DATA_BUFFER
    {
        public byte* Buffer;
        public uint Length;
        public uint TransferCount;
    }
}
