/*
 * Registers a window to receive WM_DEVICECHANGE messages for device-interface arrivals and
 * removals, and unregisters it again. The filter is marshaled into unmanaged memory only for the
 * duration of the registration call. The returned handle is kept in a static field that
 * UnregisterDeviceNotification later passes back, so one registration is tracked at a time.
 */
using System;
using System.Runtime.InteropServices;

namespace Pritatro.IMPRESReprogrammer.UI
{
    /// <summary>
    /// Win32 device notifications: the window gets WM_DEVICECHANGE for USB device interfaces.
    /// </summary>
    public static class USBNotification
    {
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// When OR'd with the window-handle flag, the class GUID in the filter is ignored and every
        /// interface class is reported.
        /// </summary>
        private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        // GUID_DEVINTERFACE_USB_DEVICE
        private static readonly Guid GuidDevinterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        /// <summary>
        /// Holds the handle of the latest registration only; it is IntPtr.Zero until one is made.
        /// </summary>
        private static IntPtr notificationHandle;

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            /// <summary>
            /// The common header of every WM_DEVICECHANGE broadcast; dbcc_devicetype tells which
            /// larger structure the message really points to, and DBT_DEVTYP_DEVICEINTERFACE means
            /// DevBroadcastDeviceinterface.
            /// </summary>
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DevBroadcastDeviceinterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            /// <summary>
            /// A 255-character inline array, so Marshal.SizeOf counts it and the struct has a
            /// constant size of 12 + 16 + 510 = 538 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            public char[] Name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// Registers the window for USB device arrivals and removals; usbOnly false asks for every
        /// device interface class.
        /// </summary>
        public static void RegisterDeviceNotification(IntPtr windowHandle, bool usbOnly)
        {
            var filter = new DevBroadcastDeviceinterface
            {
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                ClassGuid = GuidDevinterfaceUSBDevice,
                Name = new char[255],
            };
            // Size must hold the marshaled size before the struct is copied out, because the
            // native call reads it from the buffer.
            filter.Size = Marshal.SizeOf(filter);
            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, true);
                notificationHandle = RegisterDeviceNotification(windowHandle, buffer,
                    DEVICE_NOTIFY_WINDOW_HANDLE | (usbOnly ? 0 : DEVICE_NOTIFY_ALL_INTERFACE_CLASSES));
            }
            finally
            {
                // The buffer is released as soon as the call returns; the filter is needed only as
                // an argument to that call.
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static void UnregisterDeviceNotification()
        {
            // Passes whatever handle the last registration stored, which is IntPtr.Zero if none
            // was made.
            UnregisterDeviceNotification(notificationHandle);
        }
    }
}
