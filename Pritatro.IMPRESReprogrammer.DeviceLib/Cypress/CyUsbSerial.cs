/*
 * Declares P/Invoke entry points into the Cypress cyusbserial native library. They cover
 * enumerating devices, opening a device interface, configuring and using its UART, and driving
 * RTS, DTR and break. They also cover resetting the device and receiving pin-change notifications.
 * The handle filled in by CyOpen is what the later calls take until CyClose releases it. Each
 * function reports its outcome as a CY_RETURN_STATUS, and the pointer-taking ones need an unsafe
 * context and caller-owned CY_* structures.
 */
using System;
using System.Runtime.InteropServices;



namespace Cypress
{
    class CyUsbSerial
    {
        [DllImport("cyusbserial.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe CY_RETURN_STATUS CyGetListofDevices([In, Out] byte* numberOfDevice);

        [DllImport("cyusbserial.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe CY_RETURN_STATUS CyGetDeviceInfo([In] byte DeviceNumber, [In, Out] CY_DEVICE_INFO* pDeviceInfo);

        [DllImport("cyusbserial.dll")]
        public static extern unsafe CY_RETURN_STATUS CyOpen([In] byte DeviceNumber, [In] byte interfaceNum, [In, Out] IntPtr* hHandle);

        [DllImport("cyusbserial.dll")]
        public static extern CY_RETURN_STATUS CyClose([In] IntPtr hHandle);

        /// <summary>
        /// The DLL names differ only in letter case, which Windows ignores, so both spellings load
        /// the same library.
        /// </summary>
        [DllImport("CyUSBSerial.dll")]
        public static extern unsafe CY_RETURN_STATUS CyGetUartConfig([In] IntPtr hHandle, [In, Out] CY_UART_CONFIG* uartConfig);
        [DllImport("CyUSBSerial.dll")]
        public static extern unsafe CY_RETURN_STATUS CySetUartConfig([In] IntPtr hHandle, [In] CY_UART_CONFIG* uartConfig);

        [DllImport("CyUSBSerial.dll")]
        public static extern unsafe CY_RETURN_STATUS CyUartRead([In] IntPtr hHandle, CY_DATA_BUFFER* ReadBuffer, uint timeout);
        [DllImport("CyUSBSerial.dll")]
        public static extern unsafe CY_RETURN_STATUS CyUartWrite([In] IntPtr hHandle, CY_DATA_BUFFER* WriteBuffer, uint timeout);

        [DllImport("CyUSBSerial.dll")]
        public static extern CY_RETURN_STATUS CyUartSetHwFlowControl([In] IntPtr hHandle, [In] CY_FLOW_CONTROL_MODES mode);
        [DllImport("CyUSBSerial.dll")]
        public static extern unsafe CY_RETURN_STATUS CyUartGetHwFlowControl([In] IntPtr hHandle, CY_FLOW_CONTROL_MODES* mode);

        [DllImport("cyusbserial.dll")]
        public static extern CY_RETURN_STATUS CyUartSetRts([In] IntPtr hHandle);
        [DllImport("cyusbserial.dll")]
        public static extern CY_RETURN_STATUS CyUartClearRts([In] IntPtr hHandle);
        [DllImport("cyusbserial.dll")]
        public static extern CY_RETURN_STATUS CyUartSetDtr([In] IntPtr hHandle);
        [DllImport("cyusbserial.dll")]
        public static extern CY_RETURN_STATUS CyUartClearDtr([In] IntPtr hHandle);

        [DllImport("cyusbserial.dll")]
        public static extern CY_RETURN_STATUS CyResetDevice([In] IntPtr hHandle);

        [DllImport("cyusbserial.dll")]
        public static extern CY_RETURN_STATUS CyUartSetBreak([In] IntPtr hHandle, uint timeout);

        /// <summary>
        /// The delegate passed here is called from native code, so the caller must keep a reference
        /// to it for as long as notifications can arrive, or the garbage collector may free it.
        /// </summary>
        [DllImport("cyusbserial.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CY_RETURN_STATUS CySetEventNotification(IntPtr handle, UartPinChangedDelegate notificationCbFn);

        public delegate void UartPinChangedDelegate(ushort eventsNotified);

        [DllImport("cyusbserial.dll")]
        public static extern CY_RETURN_STATUS CyAbortEventNotification(IntPtr handle);
    }
}
