using Pritatro.IMPRESReprogrammer.Loggerlib;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Pritatro.IMPRESReprogrammer.UI.Controls.UserControls
{
    /// <summary>
    /// Banner control to represent Title Bar of the application.
    /// </summary>
    public partial class UCBannerControl : UserControl
    {
        private System.Windows.Media.Imaging.BitmapImage bmpRestoreWindow;
        private System.Windows.Media.Imaging.BitmapImage bmpMaxWindow;
        private System.Windows.Media.Imaging.BitmapImage bmpMinWindow;
        private System.Windows.Media.Imaging.BitmapImage bmpCloseWindow;

        /// <summary>
        /// Initializes a new instance of the <see cref="UCBannerControl"/> class.
        /// </summary>
        public UCBannerControl()
        {
            InitializeComponent();
            bmpRestoreWindow = GenUtils.GetBitmapImage("Restore.png");
            bmpMaxWindow = GenUtils.GetBitmapImage("Maximize.png");
            bmpMinWindow = GenUtils.GetBitmapImage("Minimize.png");
            bmpCloseWindow = GenUtils.GetBitmapImage("close.png");
            imgLogo.Source = GenUtils.GetBitmapImage("pritatro-logo.png");
            // The max/restore button starts with the restore image, which assumes the window opens
            // maximized. If the window opens in Normal state, the icon stays wrong until the first
            // toggle.
            btnClose.ImgCrtl.Source = bmpCloseWindow;
            btnMinimize.ImgCrtl.Source = bmpMinWindow;
            btnMaxRestore.ImgCrtl.Source = bmpRestoreWindow;
        }

        /// <summary>
        /// Called when [click] event on Minimize button in Title Bar.
        /// Change the Window State on click of the button
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        private void BtnMinimize_OnClick(object sender)
        {
            var window = Window.GetWindow(this);
            window.WindowState = WindowState.Minimized;

        }

        /// <summary>
        /// Called when [click] event on Maximize-Restore button in Title Bar.
        /// Change the Window State accordingly and states of the button on click
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        private void BtnMaxRestore_OnClick(object sender)
        {
            var window = Window.GetWindow(this);
            // Minimized counts as not Normal here, so clicking from that state restores the window
            // to Normal.
            if (window.WindowState == WindowState.Normal)
            {
                window.WindowState = WindowState.Maximized;
                btnMaxRestore.ImgCrtl.Source = bmpRestoreWindow;
                btnMaxRestore.ToolTip = GenUtils.GetResourceString("ID_RestoreDown");
            }
            else
            {
                window.WindowState = WindowState.Normal;
                btnMaxRestore.ImgCrtl.Source = bmpMaxWindow;
                btnMaxRestore.ToolTip = GenUtils.GetResourceString("ID_Maximize");
            }

        }

        /// <summary>
        /// Called when [click] event on Close button in Title Bar.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        private void BtnClose_OnClick(object sender)
        {
            try
            {
                var window = Window.GetWindow(this);
                window.Close();
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(ex.Message);
            }

        }

        /// <summary>
        /// Called when [mouse left button down].
        /// Change Window State accordingly to size if clicked to perform maximize-restore and the mouse to drag the application
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove blocks until the button is released. A double-click therefore also passes
            // through here, and its toggle below runs afterwards.
            if (e.LeftButton == MouseButtonState.Pressed && this.IsMouseOver)
            {
                var window = Window.GetWindow(this);
                window.DragMove();
            }
            // This double-click toggle mirrors BtnMaxRestore_OnClick, so the button image and
            // tooltip stay in step whichever way the state changes.
            if (e.ClickCount == 2)
            {
                var window = Window.GetWindow(this);
                if (window.WindowState == WindowState.Normal)
                {
                    window.WindowState = WindowState.Maximized;
                    btnMaxRestore.ImgCrtl.Source = bmpRestoreWindow;
                    btnMaxRestore.ToolTip = GenUtils.GetResourceString("ID_RestoreDown");
                }
                else
                {
                    window.WindowState = WindowState.Normal;
                    btnMaxRestore.ImgCrtl.Source = bmpMaxWindow;
                    btnMaxRestore.ToolTip = GenUtils.GetResourceString("ID_Maximize");
                }
            }
        }
    }
}
