namespace Pritatro.IMPRESReprogrammer.UI.Views
{
    using System;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Media.Effects;
    using DeviceLib;
    using CommonUtilsLib;
    using System.Windows.Media.Imaging;
    using Pritatro.IMPRESReprogrammer.UI.ViewModels;

    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        private BitmapImage bmpIcon;
        public AboutDialog()
        {
            this.InitializeComponent();
            this.bmpIcon = GenUtils.GetBitmapImage("MotoLogo.png");
            this.image1.Source = this.bmpIcon;

            AppLoader appLoader = AppLoader.GetAppLoader();
            // Only a blur is applied; the main window stays enabled, and modality comes from the
            // caller's ShowDialog. Window_Closed clears the blur.
            appLoader.MainWindow.Effect = new BlurEffect();

            string versionStr = GenUtils.GetResourceString("ID_Version");
            // The version is read from the assembly that contains this dialog, then passed through
            // GenUtils.BuildNumber before display.
            string curVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            curVersion = GenUtils.BuildNumber(curVersion);
            label2.Content = versionStr + " " + curVersion;
        }

        /// <summary>
        /// Button_Click event handler for Ok button to close About dialog box
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Window_Closed is an event call when the window is no more visible
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Event arguments</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            AppLoader appLoader = AppLoader.GetAppLoader();
            appLoader.MainWindow.Effect = null;
        }
    }
}
