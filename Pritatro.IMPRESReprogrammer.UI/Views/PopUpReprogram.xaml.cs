/*
 * Shows per-device reprogramming progress in a dialog bound to the shared DeviceViewModel
 * instance, blurring the application's main window while it is open. The constructor localizes the
 * text, binds the status list and blurs the main window; Window_Closed removes the blur. On load,
 * Win32 calls strip the last system-menu item and the maximize box. Closing is refused while
 * UpgradeComplete is false. Once the upgrade is complete, OK resets and empties the device list
 * before closing.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.UI.ViewModels;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Pritatro.IMPRESReprogrammer.UI.Views
{
    /// <summary>
    /// Interaction logic for PopUpReprogram.xaml
    /// </summary>
    public partial class PopUpReprogram : Window
    {
        /// <summary>
        /// Win32 imports used by Window_Loaded to edit the system menu and the window style.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("User32")]
        private static extern int RemoveMenu(IntPtr hMenu, int nPosition, int wFlags);
        [DllImport("User32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("User32")]
        private static extern int GetMenuItemCount(IntPtr hWnd);

        /// <summary>
        /// Tells RemoveMenu that its second argument is a zero-based position, not a command ID.
        /// </summary>
        const int MF_BYPOSITION = 0x400;
        const int GWL_STYLE = -16; // Retrieves the window styles
        const int WS_MAXIMIZEBOX = 0x10000;    // The maximize button

        public PopUpReprogram()
        {
            InitializeComponent();

            GradientStopCollection gradient = new GradientStopCollection
            {
                new GradientStop(Colors.Silver, 0),
                new GradientStop(Colors.LightGray, 0.01),
                new GradientStop(Colors.White, 0.4),
                new GradientStop(Colors.White, 0.6),
                new GradientStop(Colors.LightGray, 0.95),
                new GradientStop(Colors.Silver, 1)
            };

            this.Title = GenUtils.GetResourceString("ID_REPROGRAMMING");
            btnOk.Content = GenUtils.GetResourceString("ID_OK");
            btnOk.ToolTip = GenUtils.GetResourceString("ID_OK");


            // DataContext and ItemsSource both point at the singleton view model, so progress
            // written there by other code appears in this list.
            this.DataContext = DeviceViewModel.InstanceDevViewModel;
            listViewreProgramStatus.ItemsSource = ViewModels.DeviceViewModel.InstanceDevViewModel.ListOfRepDevices;

            // Window_Closed undoes this blur, so the blur stays on until this dialog is closed.
            AppLoader.GetAppLoader().MainWindow.Effect = new BlurEffect();

            listViewreProgramStatus.SizeChanged += ListViewreProgramStatus_SizeChanged;

        }

        private void ListViewreProgramStatus_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Splits the list's width evenly among the columns, e.g. 600 pixels over 3 columns
            // gives each column 200.
            double _width = listViewreProgramStatus.ActualWidth / GridView1.Columns.Count;

            foreach (GridViewColumn gv in GridView1.Columns)
            {
                gv.Width = _width;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The list is cleared only when the close goes through; Window_Closing cancels it
            // while the upgrade runs.
            if (DeviceViewModel.InstanceDevViewModel.UpgradeComplete)
                RefreshPopUp();
            this.Close();
        }
        private void RefreshPopUp()
        {
            // Every entry's progress and status fields are returned to their initial values before
            // the list itself is emptied.
            for(int intRepCount =0; intRepCount< DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Count; intRepCount++)
            {
                ViewModels.DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[intRepCount].Progress = 0;
                ViewModels.DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[intRepCount].ProgressString = string.Empty;
                ViewModels.DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[intRepCount].statusFileDownLoad = string.Empty;
                ViewModels.DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[intRepCount].statusReprogram = string.Empty;
                ViewModels.DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[intRepCount].bUpgradeFailed = false;
            }

            ViewModels.DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Clear();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // This also catches the Close call in BtnOk_Click, so OK only shows the wait message
            // while the upgrade is still running.
            if (DeviceViewModel.InstanceDevViewModel.UpgradeComplete == false)
            {
                MessageBox.Show(GenUtils.GetResourceString("ID_WaitWhileReprogramming"), GenUtils.GetResourceString("ID_Application_Title"));
                e.Cancel = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The menu handle comes from this window's HWND, which exists by the time Loaded
            // fires.
            IntPtr hMenu = GetSystemMenu(new WindowInteropHelper(this).Handle, false);
            int menuItemCount = GetMenuItemCount(hMenu);
            // Removes whichever item sits last in the system menu, found by position rather than
            // by command.
            RemoveMenu(hMenu, menuItemCount - 1, MF_BYPOSITION);

            IntPtr hwnd = new WindowInteropHelper((Window)sender).Handle;
            int nStyle = GetWindowLong(hwnd, GWL_STYLE);
            // Clears only the maximize-box bit and keeps the other style bits, e.g. a style
            // containing 0x10000 loses exactly that bit.
            SetWindowLong(hwnd, GWL_STYLE, nStyle & ~WS_MAXIMIZEBOX);
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            AppLoader.GetAppLoader().MainWindow.Effect = null;
        }
    }
}
