/*
 * P/Invoke declarations for the Win32 serial-port calls that drive a charger's port directly. A
 * handle from CreateFile is set up with SetupComm, PurgeComm and the GetCommState/SetCommState
 * pair, its lines are toggled with EscapeCommFunction, data moves through WriteFile and ReadFile,
 * and CloseHandle releases it. SetLastError = true lets callers read the Win32 error with
 * Marshal.GetLastWin32Error after a false return.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// The kernel32 serial calls GEN2Adapter uses to program a GEN2E through its entry mode.
    /// </summary>
    public static class Gen2EntryAPIHelper
    {
        /// <summary>
        /// EscapeCommFunction codes.
        /// </summary>
        public enum ExtendedFunctions : uint
        {
            /// <summary>
            /// These are the Win32 codes EscapeCommFunction expects; a line set this way stays set
            /// until the matching clear code is sent.
            /// </summary>
            SETRTS = 3,
            CLRRTS = 4,
            SETBREAK = 8,
            CLRBREAK = 9,
        }

        /// <summary>
        /// The DCB structure; the bit fields of the Windows header are held in Flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Dcb
        {
            /// <summary>
            /// DCBLength must hold the struct size before GetCommState or SetCommState is called;
            /// the field widths add up to the native 28 bytes (12 + 6 + 8 + 2).
            /// </summary>
            public uint DCBLength;
            public uint BaudRate;
            /// <summary>
            /// Bit 0 is fBinary, bit 1 fParity, and the rest follow in header order, so changing
            /// one flag means masking this word.
            /// </summary>
            public uint Flags;
            public ushort Reserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort Reserved1;
        }

        /// <summary>
        /// CharSet.Auto selects the wide CreateFileW; a failed open returns INVALID_HANDLE_VALUE
        /// (-1), not zero.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool PurgeComm(IntPtr hFile, uint dwFlags);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool GetCommState(IntPtr hFile, ref Dcb lpDCB);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetCommState(IntPtr hFile, ref Dcb lpDCB);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool EscapeCommFunction(IntPtr hFile, ExtendedFunctions dwFunc);

        /// <summary>
        /// The overlapped argument is passed by ref, so WriteFile always receives a structure
        /// pointer; ReadFile takes a raw IntPtr, so callers may pass IntPtr.Zero there.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite,
            out uint lpNumberOfBytesWritten, ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
