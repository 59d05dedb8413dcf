namespace Pritatro.IMPRESReprogrammer.UI.Controls.UserControls
{
    using System;
    using System.Windows;
    using CommonUtilsLib;
    using Loggerlib;
    using Pritatro.IMPRESReprogrammer.UI.Views;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for UCToolBar.xaml
    /// </summary>
    public partial class UCToolBar : UserControl
    {
        /// <summary>
        /// Constructor of UCToolBar
        /// </summary>
        public UCToolBar()
        {
            this.InitializeComponent();
            this.menuFile.Header = GenUtils.GetResourceString("ID_File");
            this.submenuAutoCheck.Header = GenUtils.GetResourceString("ID_Auto_Check");
            this.submenuExit.Header = GenUtils.GetResourceString("ID_Exit");
            this.menuHelp.Header = GenUtils.GetResourceString("ID_Help");
            this.SubMenuViewHelp.Header = GenUtils.GetResourceString("ID_View_Help");
            this.SubMenuAbout.Header = GenUtils.GetResourceString("ID_AboutBox");

            ChekVersionMode chekVersionMode = AppLoader.GetAppLoader().UserChekVersionMode;
            // Auto and any unrecognised mode tick the item; only Manual leaves it clear. Ticking
            // raises submenuAuto_Checked, which writes Auto back to AppLoader, so an unrecognised
            // mode is stored as Auto. Leaving it clear raises nothing, because the item starts
            // unchecked.
            if (chekVersionMode == ChekVersionMode.Auto)
                this.submenuAutoCheck.IsChecked = true;
            else if (chekVersionMode == ChekVersionMode.Manual)
                this.submenuAutoCheck.IsChecked = false;
            else
                this.submenuAutoCheck.IsChecked = true;
        }

        /// <summary>
        /// Event handler when in manuCheck for Auto check version
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void submenuAuto_Checked(object sender, RoutedEventArgs e)
        {
            AppLoader.GetAppLoader().UserChekVersionMode = ChekVersionMode.Auto;
        }

        /// <summary>
        /// Event handler when in manuCheck  for Manual Check version
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void submenuAutoCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            AppLoader.GetAppLoader().UserChekVersionMode = ChekVersionMode.Manual;
        }

        /// <summary>
        /// Event handler when view help clicked
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void SubMenuViewHelp_Click(object sender, RoutedEventArgs e)
        {
            // Any failure (missing file, no viewer) is only logged, so the menu item then does
            // nothing visible.
            try
            {
                //Find file path
                string binaryLocation = AppDomain.CurrentDomain.BaseDirectory;

                PritatroIMPRESLogger.log.Info(binaryLocation);
                ProcessStartInfo psinfo;

                psinfo = new ProcessStartInfo()
                {
                    FileName = string.Format("{0}/{1}", binaryLocation, "en-US/SimpleReprogrammer.chm"),
                    WindowStyle = ProcessWindowStyle.Maximized
                };

                // A .chm is not an executable; the shell opens it with the viewer registered for
                // that file type.
                Process.Start(psinfo);
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Event handler when exit clicked for closing application
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void submenuExit_Click(object sender, RoutedEventArgs e)
        {
            AppLoader appLoader = AppLoader.GetAppLoader();
            appLoader.MainWindow.Close();
        }

        /// <summary>
        /// Event handler when About clicked
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void SubMenuAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog dlg = new AboutDialog();
            // Owner keeps the dialog above the main window, and ShowDialog blocks here until it
            // closes.
            dlg.Owner = AppLoader.GetAppLoader().MainWindow;
            dlg.ShowDialog();
        }
    }
}
