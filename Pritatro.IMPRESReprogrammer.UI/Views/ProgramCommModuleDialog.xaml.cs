/*
 * Shows a modal dialog that programs a module by running an external downloader with a nine-digit
 * serial number, while the main window stays blurred and disabled. The constructor prefills a
 * random serial, and the text-box handlers keep it digits-only and enable Proceed only at nine
 * digits. Proceed waits for the downloader and closes the dialog only when it exits with code
 * zero. Closing by any route runs Window_Closed, which clears the model's
 * IsProgramCommModuleNeeded flag and restores the main window.
 */
namespace Pritatro.IMPRESReprogrammer.UI.Views
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media.Effects;
    using CommonUtilsLib;
    using DeviceLib;
    using ReprogrammerLib;
    using Loggerlib;
    using System.Windows.Media.Imaging;
    using System.Text.RegularExpressions;
    using Pritatro.IMPRESReprogrammer.UI.ViewModels;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ProgramCommModuleDialog.xaml
    /// </summary>
    public partial class ProgramCommModuleDialog : Window
    {
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int MF_BYPOSITION = 0x400;
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;

        [DllImport("User32")]
        private static extern int RemoveMenu(IntPtr hMenu, int nPosition, int wFlags);

        [DllImport("User32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("User32")]
        private static extern int GetMenuItemCount(IntPtr hWnd);
     
        private BitmapImage bmpIcon;

        public ProgramCommModuleDialog()
        {
            this.InitializeComponent();
            // Binds to the shared device view model instance, so bindings in the dialog see the
            // same state as the main window.
            this.DataContext = DeviceViewModel.InstanceDevViewModel;

            this.bmpIcon = GenUtils.GetBitmapImage("StatusFail.png");
            // The window icon keeps this first image; reassigning bmpIcon below does not change
            // it.
            this.Icon = this.bmpIcon;

            this.imgAttention.Source = this.bmpIcon;            

            this.btnProceed.Content = GenUtils.GetResourceString("ID_PROCEED");
            this.btnProceed.ToolTip = GenUtils.GetResourceString("ID_PROCEED");
            this.txtBoxSN.ToolTip = GenUtils.GetResourceString("ID_SERIAL_NUMBER");

            this.tbRepCommModule.Text = GenUtils.GetResourceString("ID_ProgramCommModule");
            this.tbNote.Text = GenUtils.GetResourceString("ID_ProgramCommModuleNote");

            this.bmpIcon = GenUtils.GetBitmapImage("ChargerLabel.png");
            this.imgChargerLabel.Source = this.bmpIcon;

            AppLoader appLoader = AppLoader.GetAppLoader();
            // Blur and disable are undone only in Window_Closed, so the main window stays locked
            // until this dialog closes.
            appLoader.MainWindow.Effect = new BlurEffect();
            appLoader.MainWindow.IsEnabled = false;
            Random random = new Random((int)DateTime.Now.Ticks);
            string sRandomNum = "11";
            // Next(0, 9999999) returns 0 to 9999998, and padding makes it seven digits, so the
            // serial is always nine characters. For example, 42 becomes "0000042" and the serial
            // "110000042", which enables Proceed.
            sRandomNum += random.Next(0, 9999999).ToString().PadLeft(7, '0');
            txtBoxSN.Text = sRandomNum;
        }

        /// <summary>
        /// Event handler for MouseLeftButtonDown on TitleBar
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so the window is moved only from a
            // left press on the title bar.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// Event handler when Proceed button is clicked
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void BtnProceed_Click(object sender, RoutedEventArgs e)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            // The serial number typed or generated in the text box is appended as the last
            // argument.
            psi.Arguments = "-vid 0x04B4 -pid 0x0003 -c MUC_Charging_Hub_1608.cyusb -b -timeout 40000 -sn " + this.txtBoxSN.Text;
            psi.FileName = "fwDownload.exe";
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            using (Process myProcess = Process.Start(psi))
            {
                // Blocks the UI thread until the downloader exits. On a failure the dialog stays
                // open, so the programming can be tried again.
                myProcess.WaitForExit();
                // A nonzero exit code is logged and the method returns, so the dialog stays open.
                if (myProcess.ExitCode != 0)
                {
                    PritatroIMPRESLogger.log.Error("fwDownload failed with exit code " + myProcess.ExitCode);
                    return;
                }
            }
            // Closing raises Window_Closed, which re-enables the main window.
            Close();
        }

        /// <summary>
        /// Window_Closed is an event call when the window is no more visible
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Event arguments</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            //Reset once event completed
            DeviceModel.Instance().IsProgramCommModuleNeeded = false;
            AppLoader appLoader = AppLoader.GetAppLoader();
            appLoader.MainWindow.Effect = null;
            appLoader.MainWindow.IsEnabled = true;
        }

        private void TxtBoxSN_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            // Marking the event handled drops typed input that contains any non-digit.
            e.Handled = regex.IsMatch(e.Text);
        }
        
        private void TxtBoxSN_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Also strips non-digits from text that bypasses PreviewTextInput, such as pasted
            // text.
            var limitedText = Regex.Replace(txtBoxSN.Text, "[^0-9]", "");
            txtBoxSN.Text = limitedText;

            // Proceed is enabled only at exactly nine digits; eight or ten digits leave it
            // disabled.
            if (txtBoxSN.Text.Length == 9)
                btnProceed.IsEnabled = true;
            else
                btnProceed.IsEnabled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded because the window handle is needed to reach its system menu.
            IntPtr hMenu = GetSystemMenu(new WindowInteropHelper(this).Handle, false);

            int menuItemCount = GetMenuItemCount(hMenu);
            // Removes the last system-menu item by position.
            RemoveMenu(hMenu, menuItemCount - 1, MF_BYPOSITION);

            var hwnd = new WindowInteropHelper((Window)sender).Handle;
            var value = GetWindowLong(hwnd, GWL_STYLE);
            // Clears the maximize-box style bit, so the window shows no maximize button.
            SetWindowLong(hwnd, GWL_STYLE, (int)(value & ~WS_MAXIMIZEBOX));

        }
    }
}
