/*
 * Starts the WPF application as a single instance and decides at startup whether the main window
 * may open. Main configures logging, then builds and runs App only when the single-instance check
 * passes, and cleans up once Run returns. SignalExternalCommandLineArgs, the single-instance
 * callback, brings the existing main window back to the front. The startup handler refuses to
 * launch while a named analysis process is running, or when a standard user finds the device
 * service not stopped. Otherwise it hands over to the AppLoader singleton.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Windows;

namespace Pritatro.IMPRESReprogrammer.UI
{
    /// <summary>
    /// Window messages.
    /// </summary>
    internal enum WM
    {
    }

    /// <summary>
    /// Contains information about native win32 methods.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    static class NativeMethods
    {
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);
        /// <summary>
        /// Splits a command line with the shell's parser, which returns one block holding numArgs
        /// pointers to UTF-16 strings. Each pointer is read at offset i times the pointer size (in
        /// a 64-bit process, argument 2 is at byte 16) and copied into a managed string. A null
        /// block raises Win32Exception, and the finally block frees the block whether or not
        /// parsing succeeded.
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                var result = new string[numArgs];
                for (int i = 0; i < numArgs; i++)
                {
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }
                return result;
            }
            finally
            {
                _LocalFree(argv);
            }
        }
    }


    public partial class App : ISingleInstanceApp
    {
        private  const string Unique = "F69BE209-F090-4CB9-9D21-0EC9D3757822";
        /// <summary>
        /// WPF needs its UI thread in a single-threaded apartment, which STAThread on Main
        /// provides.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Logging as App.config's log4net section sets it (a file beside the exe).
            log4net.Config.XmlConfigurator.Configure();
            // When this check returns false, Main returns without creating App or any window.
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                var application = new App();

                // The App markup is loaded before Run starts the message loop; Run blocks until
                // shutdown, so the cleanup below happens only at exit.
                application.InitializeComponent();
                application.Run();

                // Allow single instance code to perform cleanup operations.
                SingleInstance<App>.Cleanup();
            }
        }

        #region ISingleInstanceApp Members

        /// <summary>  	
        /// To make the applicaton as single instance. 	
        /// Signals the method to bring the window to forground when application activated/launched second time.	
        /// </summary>  	
        /// <param name="args">CommandLine arguments</param>  	
        /// <returns>True</returns>  	
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Ignores args and always returns true; it relies on MainWindow having been assigned
            // by Launch_The_Application, and sets Normal so that a minimized window is restored
            // before Activate.
            AppLoader appLoader = AppLoader.GetAppLoader();
            appLoader.MainWindow.WindowState = WindowState.Normal;
            appLoader.MainWindow.Activate();
            return true;
        }
        #endregion
        
        /// <summary>
        /// Any exception while reading the current identity yields false, so a failed check is
        /// treated like a standard user; with UAC, an unelevated administrator token also reports
        /// false.
        /// </summary>
        public bool IsUserAdministrator()
        {
            bool isAdmin;
            try
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            return isAdmin;
        }

        
        /// <summary>
        /// This method helps to Check whether the Service exists.
        /// </summary>
        /// <param name="serviceName">parameter defines the service Name </param>
        /// <returns>returns True, if service exist; otherwise returns False. </returns>
        private bool DoesServiceExist(string serviceName)
        {
            // string.Equals here is ordinal and case-sensitive, so a service name differing only
            // in letter case is not found.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName));
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Process names are matched without the .exe extension; any running instance stops
            // this launch.
            if (Process.GetProcessesByName("Pritatro.FleetManagement.Analysis.Win").Length == 0)
            {
                // Administrators launch whatever the service state, because AppLoader's
                // constructor stops a running device service. A standard user launches only if
                // that service is absent or Stopped; any other state, such as StartPending or
                // Paused, shuts the application down.
                if (IsUserAdministrator())
                {
                    Launch_The_Application();
                }
                else
                {
                    if (DoesServiceExist("Pritatro IMPRES Fleet Management Device Service"))
                    {
                        ServiceController DeviceService = new ServiceController("Pritatro IMPRES Fleet Management Device Service");
                        if (DeviceService.Status != ServiceControllerStatus.Stopped)
                        {
                            MessageBox.Show(GenUtils.GetResourceString("ID_DeviceServiceBFMRunningStandardUser"), "Notification");
                            Shutdown();
                        }
                        else
                        {
                            Launch_The_Application();
                        }
                    }
                    else
                    {
                        Launch_The_Application();
                    }
                }
            }
            else
            {
                MessageBox.Show(GenUtils.GetResourceString("ID_FleetAppChecking"), "Notification");
                Shutdown();
            }
        }

        /// <summary>
        /// MainWindow must be assigned before GetActiveView, which fills and shows that window;
        /// with no window assigned, GetActiveView only logs the error.
        /// </summary>
        private void Launch_The_Application()
        {
            AppLoader appLoader = AppLoader.GetAppLoader();
            appLoader.InitializeAppSetting();
            appLoader.MainWindow = new MainWindow();
            // The full type name is needed because GetActiveView creates the page through
            // Type.GetType.
            appLoader.GetActiveView("Pritatro.IMPRESReprogrammer.UI.Views.PageDataCommunication");
        }
    }
}
