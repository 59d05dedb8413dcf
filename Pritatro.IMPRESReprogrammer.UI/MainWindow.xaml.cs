/*
 * Hosts the application's main window and turns Windows USB device-change messages into updates of
 * the shared device list. Once the native window exists, a message hook is attached and device
 * notifications are registered for its handle. Arrival and removal messages are decoded into a
 * device interface name, matched against identifier substrings to choose an adapter type, and
 * passed to the device view model on the dispatcher. On arrival, a device matching the generic
 * identifier instead starts a program launch through the app loader. Closing asks for confirmation
 * and, only when the upgrade is complete, runs cleanup before the window closes.
 */
using Pritatro.IMPRESReprogrammer.Loggerlib;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Pritatro.IMPRESReprogrammer.UI.ViewModels;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;

namespace Pritatro.IMPRESReprogrammer.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// window handle for application window.
        /// </summary>
        IntPtr windowHandle;

        /// <summary>
        /// Source name for device service.
        /// </summary>
        const string EVENT_SOURCE_NAME = "Pritatro.FleetManagement.DeviceService";

        /// <summary>
        /// Event log name where the details from device service is logged for application monitoring.
        /// </summary>
        const string EVENT_LOG_NAME = "FleetManagement";

        #region USB_DEVICE_VID_PID
        /// <summary>
        /// Each identifier below is searched for, ignoring case, anywhere in the device interface
        /// name. The first match in the if/else chain of DeviceAdded or DeviceRemoved decides the
        /// adapter type, so priority is set by the order of that chain, not by the order of these
        /// constants.
        /// </summary>
        private const string REGISTER_BDR_STRING = @"Vid_0cad&Pid_1602";
        private const string REGISTER_CIU_STRING = @"Vid_0cad&Pid_1603";
        private const string REGISTER_DUC_STRING = @"Vid_0cad&Pid_1604";

        private const string REGISTER_GEN2_MUC_COMM_MODULE_STRING = @"Vid_0cad&Pid_1606";
        private const string REGISTER_GEN2_SUC_COMM_MODULE_STRING = @"Vid_0cad&Pid_1607";
        private const string REGISTER_GEN2_MUC_CHARGE_HUB_STRING = @"Vid_0cad&Pid_1608";
        private const string REGISTER_GEN2_MUC_DATA_HUB_STRING = @"Vid_0cad&Pid_1609";
        private const string REGISTER_GEN2_DOC_USB_HUB_STRING = @"Vid_0cad&Pid_1610";
        private const string REGISTER_GEN2_COLLABORATIVE_MUC_STRING = @"Vid_0cad&Pid_1611";
        // Get this Default_String to see if the Command is running in PGM state
        public const string REGISTER_GEN2_DEFAULT_STRING = @"Vid_04b4&Pid_0003";
        /// <summary>
        /// The MI and REV forms both begin with REGISTER_GEN2_DEFAULT_STRING, so any name that
        /// contains them also contains the default string. DeviceAdded tests these longer forms to
        /// skip such names. For example, a name containing Vid_04b4&amp;Pid_0003&amp;MI matches the
        /// default string but is rejected by the MI test.
        /// </summary>
        private const string REGISTER_GEN2_DEFAULT_STRING_MI = @"Vid_04b4&Pid_0003&MI";
        private const string REGISTER_GEN2_DEFAULT_STRING_REV = @"Vid_04b4&Pid_0003&REV";
        #endregion USB_DEVICE_VID_PID

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Caps the window height at the primary screen's maximized height, so maximizing
            // cannot make the window taller than that area.
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            Title = GenUtils.GetResourceString("ID_Application_Title");
        }

        /// <summary>
        /// Called when [source initialized].
        /// Add Hook to window to listen message and register device change notification
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            // Any exception here is swallowed without logging. The window then keeps running
            // without device notifications.
            try
            {
                // The base call runs first so the native window handle exists before it is read
                // below.
                base.OnSourceInitialized(e);

                // HwndSource.FromHwnd returns null when no source wraps the handle. In that case
                // no hook is added and no notifications are registered, so plugging devices in or
                // out has no effect on the list.
                HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                if (null != source)
                {
                    windowHandle = source.Handle;
                    // The hook is attached before registration so that device-change messages sent
                    // to this handle reach HwndHandler.
                    source.AddHook(HwndHandler);
                    // Registering the Device Notification  
                    USBNotification.RegisterDeviceNotification(windowHandle, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Method to Handle the specific device notification message based on type
        /// </summary>
        /// <param name="hwnd">Context of message</param>
        /// <param name="msg">USB notification message</param>
        /// <param name="wparam">wparam of received message</param>
        /// <param name="lparam">lparam of received messageparam</param>
        /// <param name="handled">Whether the message is handled or not</param>
        /// <returns></returns>
        private IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            try
            {
                // 537 is 0x219, the WM_DEVICECHANGE message. Every other message passes through
                // untouched.
                const int WM_DEVICECHANGE = 537;
                if (msg == WM_DEVICECHANGE)
                {
                    // For this message, wparam carries the event type and lparam points to a
                    // broadcast structure. Only arrival (0x8000) and removal-complete (0x8004) are
                    // acted on; other event types fall through.
                    switch ((int)wparam)
                    {
                        case 0x8000:
                            // Device Added  
                            this.DeviceAdded((int)wparam, lparam);
                            break;
                        case 0x8004:
                            // Device Removed  
                            this.DeviceRemoved((int)wparam, lparam);
                            break;
                    }
                }
            }
            catch
            {
            }

            // Leaving handled false and returning zero lets WPF and the default window procedure
            // still process every message, including the ones acted on above.
            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Handling single device add notification for USB devices.
        /// Gets details of added device and updates the device list through dispatcher
        /// </summary>
        /// <param name="wparam"></param>
        /// <param name="lparam"></param>
        private void DeviceAdded(int wparam, IntPtr lparam)
        {
            try
            {
                string productId = string.Empty;

                // Only the header is read first, to learn the structure type. lparam is
                // reinterpreted as a device interface structure only after the type matches,
                // because other device types use different layouts.
                USBNotification.DEV_BROADCAST_HDR devType =
                    (USBNotification.DEV_BROADCAST_HDR)Marshal.PtrToStructure(lparam, typeof(USBNotification.DEV_BROADCAST_HDR));

                if (devType.dbcc_devicetype == USBNotification.DBT_DEVTYP_DEVICEINTERFACE)
                {
                    USBNotification.DevBroadcastDeviceinterface DeviceInfo = (USBNotification.DevBroadcastDeviceinterface)Marshal.PtrToStructure(lparam,
                                typeof(USBNotification.DevBroadcastDeviceinterface));

                    // Name is a fixed char array, so this string also holds whatever follows the
                    // terminating null. It is cut at the first null below.
                    string devName = new string(DeviceInfo.Name);
                    int devNameEnd = devName.IndexOf('\0');
                    // A name with no null, or with fewer than four characters before it, is
                    // ignored, because the substring below needs at least four leading characters.
                    if (devNameEnd < 0 || devNameEnd < 4)
                    {
                        return;
                    }
                    // Drops the first four characters up to the null. For example, with the first
                    // null at index 40, the result is the 36 characters from index 4 to 39.
                    devName = devName.Substring(4, devNameEnd - 4);

                    // Only the first matching identifier sets productId. A name that matches none
                    // leaves productId empty, and nothing is sent to the view model.
                    if (devName.IndexOf(REGISTER_BDR_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.BDR;
                    }
                    else if (devName.IndexOf(REGISTER_CIU_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.CIU;
                    }
                    else if (devName.IndexOf(REGISTER_DUC_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.DUC;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_MUC_COMM_MODULE_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_MUC_COMM_MODULE;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_SUC_COMM_MODULE_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_SUC_COMM_MODULE;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_MUC_CHARGE_HUB_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_MUC_DATA_HUB_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_MUC_DATA_HUB;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_DOC_USB_HUB_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_DOC_USB_HUB;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_COLLABORATIVE_MUC_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_DEFAULT_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        // The flag is set before LaunchProgramG2i runs, so later arrivals of the
                        // generic identifier are ignored while IsProgramCommModuleNeeded stays
                        // true. Names containing the MI or REV form are skipped. productId stays
                        // empty on this branch, so no insert is queued.
                        if (devName.IndexOf(REGISTER_GEN2_DEFAULT_STRING_MI, StringComparison.CurrentCultureIgnoreCase) == -1 && 
                            devName.IndexOf(REGISTER_GEN2_DEFAULT_STRING_REV, StringComparison.CurrentCultureIgnoreCase) == -1 && DeviceModel.Instance().IsProgramCommModuleNeeded == false)
                        {
                            DeviceModel.Instance().IsProgramCommModuleNeeded = true;
                            AppLoader.GetAppLoader().LaunchProgramG2i();
                        }
                    }

                    if (!String.IsNullOrEmpty(productId))
                    {
                        
                        // Queued at Background priority, so ProcessDeviceInsert runs on the UI
                        // thread after this hook has returned. productId and devName are captured
                        // by the lambda.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
                        {
                            DeviceViewModel.InstanceDevViewModel.ProcessDeviceInsert(productId, devName);
                        }));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handling single device removal notification for USB devices.
        /// Gets details of remove device and updates the device list through dispatcher
        /// </summary>
        /// <param name="wparam"></param>
        /// <param name="lparam"></param>
        private void DeviceRemoved(int wparam, IntPtr lparam)
        {
            try
            {
                string productId = string.Empty;

                USBNotification.DEV_BROADCAST_HDR devType =
                    (USBNotification.DEV_BROADCAST_HDR)Marshal.PtrToStructure(lparam, typeof(USBNotification.DEV_BROADCAST_HDR));

                // The name is decoded exactly as in DeviceAdded and matched in the same order.
                // There is no branch for the generic identifier, so removing such a device changes
                // nothing here.
                if (devType.dbcc_devicetype == USBNotification.DBT_DEVTYP_DEVICEINTERFACE)
                {
                    USBNotification.DevBroadcastDeviceinterface DeviceInfo = (USBNotification.DevBroadcastDeviceinterface)Marshal.PtrToStructure(lparam,
                                    typeof(USBNotification.DevBroadcastDeviceinterface));

                    string devName = new string(DeviceInfo.Name);
                    int devNameEnd = devName.IndexOf('\0');
                    if (devNameEnd < 0 || devNameEnd < 4)
                    {
                        return;
                    }
                    devName = devName.Substring(4, devNameEnd - 4);

                    if (devName.IndexOf(REGISTER_BDR_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.BDR;
                    }
                    else if (devName.IndexOf(REGISTER_CIU_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.CIU;
                    }
                    else if (devName.IndexOf(REGISTER_DUC_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.DUC;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_MUC_COMM_MODULE_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_MUC_COMM_MODULE;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_SUC_COMM_MODULE_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_SUC_COMM_MODULE;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_MUC_CHARGE_HUB_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_MUC_DATA_HUB_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_MUC_DATA_HUB;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_DOC_USB_HUB_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_DOC_USB_HUB;
                    }
                    else if (devName.IndexOf(REGISTER_GEN2_COLLABORATIVE_MUC_STRING, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        productId = ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC;
                    }

                    if (!String.IsNullOrEmpty(productId))
                    {
                        // Queued on this window's dispatcher at Background priority, so
                        // ProcessDeviceRemove runs on the UI thread after the hook returns.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
                        {
                            DeviceViewModel.InstanceDevViewModel.ProcessDeviceRemove(productId, devName);
                        }));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called when [window closing].
        /// Disposing Application Objects and End Application
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="CancelEventArgs"/> instance containing the event data.</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // There are three outcomes. Any answer but Yes cancels the close. Yes with
            // UpgradeComplete runs cleanup and lets the window close. Yes while reprogramming is
            // still running shows a wait message and cancels. An exception from any step is
            // logged, and unless e.Cancel was already set, the window still closes.
            try
            {
                if (MessageBox.Show(GenUtils.GetResourceString("ID_BeforeAppExit"), GenUtils.GetResourceString("ID_Application_Title"), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    // Set flag to indicate not exiting
                    e.Cancel = true;
                    return;
                }
                else if (DeviceViewModel.InstanceDevViewModel.UpgradeComplete)
                {
                    // The version-check setting is saved and firmware files are removed before the
                    // service restart. Both methods log their own failures, so a failure in either
                    // does not stop the later steps.
                    SaveCheckVersionMode();

                    //Clean up firmware files.
                    DeleteAllFirmwareFiles();
                    // A failure to find, start or wait for the service is logged here, so
                    // unregistering and stopping the view model still run.
                    try
                    {
                        // The device service is restarted only when it is installed and currently
                        // stopped. A service that is not Running within 30 s is only logged.
                        if (DoesServiceExist("Pritatro IMPRES Fleet Management Device Service"))
                        {
                            ServiceController sc = new ServiceController("Pritatro IMPRES Fleet Management Device Service");
                            // Only a Stopped service is started; a service that is running,
                            // pending or paused is left alone.
                            if (sc.Status == ServiceControllerStatus.Stopped)
                            {
                                sc.Start();
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PritatroIMPRESLogger.log.Error(ex.Message);
                    }

                    // Notifications are unregistered only on this path. A cancelled close leaves
                    // the hook and registration active, so the device list keeps updating.
                    USBNotification.UnregisterDeviceNotification();
                    windowHandle = IntPtr.Zero;

                    //Stop device timer threads
                    DeviceViewModel.InstanceDevViewModel.Stop();
                }
                else
                {
                    // The window stays open while the view model reports the upgrade unfinished.
                    // The user must close again once it completes to reach the cleanup path.
                    MessageBox.Show(GenUtils.GetResourceString("ID_WaitWhileReprogramming"), GenUtils.GetResourceString("ID_Application_Title"));
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Save current state of version check.
        /// </summary>
        public void SaveCheckVersionMode()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // UserData.xml is read from and written back to the application base directory,
                // not the working directory. If /UserData/ChekVersion is missing, root is null and
                // the assignment throws. The error is logged and the file is left unchanged.
                doc.Load(AppDomain.CurrentDomain.BaseDirectory + "UserData.xml");
                XmlElement root = (XmlElement)doc.SelectSingleNode("/UserData/ChekVersion");
                // The ToString() text of the mode replaces the element's entire content, including
                // any child nodes.
                root.InnerText = AppLoader.GetAppLoader().UserChekVersionMode.ToString();
                doc.Save(AppDomain.CurrentDomain.BaseDirectory + "UserData.xml");
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Delete all firmware files.
        /// </summary>
        public void DeleteAllFirmwareFiles()
        {
            try
            {
                // FirmwareFiles is resolved against the current working directory. A missing
                // folder throws and is logged. Only files directly inside the folder are deleted;
                // subfolders and their contents are untouched.
                DirectoryInfo di = new DirectoryInfo("FirmwareFiles");
                foreach (FileInfo file in di.GetFiles())
                {
                    // The first file that fails to delete ends the loop, so the files after it
                    // remain; the error is logged.
                    file.Delete();
                }
            }
            catch (Exception e)
            {
                PritatroIMPRESLogger.log.Error(e.Message);
            }
        }

        /// <summary>
        /// Check if service exists in services.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        private bool DoesServiceExist(string serviceName)
        {
            // Compares against ServiceName, not the display name, with case-sensitive ordinal
            // equality, so a name that differs only in case is reported as missing. GetServices
            // lists the non-driver services on the local machine.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName));
        }

    }
}
