using Pritatro.IMPRESReprogrammer.Loggerlib;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace Pritatro.IMPRESReprogrammer.UI.Controls.UserControls
{
    /// <summary>
    /// Control to represent Version table and its values.
    /// </summary>
    public partial class UCDataCommunication : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UCDataCommunication"/> class.
        /// Creates version grid.
        /// </summary>
        public UCDataCommunication()
        {
            InitializeComponent();
            // Column 0 has no header because it is fixed at 25 pixels in the size handler. The
            // indexes here and below must follow the column order in the XAML.
            grd.Columns[1].Header = GenUtils.GetResourceString("ID_ProductType");
            grd.Columns[2].Header = GenUtils.GetResourceString("ID_NumberofPockets");
            grd.Columns[3].Header = GenUtils.GetResourceString("ID_CurVer");
            grd.Columns[4].Header = GenUtils.GetResourceString("ID_NewVer");
            grd.Columns[5].Header = GenUtils.GetResourceString("ID_RECOMENDATION");
          }

        /// <summary>
        /// Opens the release notes when the new version link of a device is clicked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RequestNavigateEventArgs"/> instance containing the event data.</param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                DeviceInfo deviceInfo = (DeviceInfo)((Hyperlink)sender).DataContext;
                if (null != deviceInfo)
                {
                    // An empty version string means there is nothing to document, so the click is
                    // ignored.
                    if (deviceInfo.NewVersionNum == string.Empty)
                    {
                        return;
                    }

                    // BDR, CIU and DUC have no release notes behind the link. Only the other
                    // device types open the document.
                    if (deviceInfo.Type == "BDR" ||
                        deviceInfo.Type == "CIU" ||
                        deviceInfo.Type == "DUC") { return; }

                    {
                        ProcessStartInfo sInfo = new ProcessStartInfo("https://downloads.example/firmware/charger_software_release_notes.pdf");
                        Process.Start(sInfo);
                    }
                }                
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(ex.Message);
            }
            // The event is marked handled even when an error occurs, so the Hyperlink never tries
            // to navigate by itself to its NavigateUri, which is bound to the version text only so
            // that RequestNavigate is raised.
            e.Handled = true;
        }

        /// <summary>
        /// Called when [size changed] of the list; resizes the columns accordingly.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SizeChangedEventArgs"/> instance containing the event data.</param>
        private void lstDeviceInfo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double width = lstDeviceInfo.ActualWidth;

            grd.Columns[0].Width = 25;
            // The column widths are fractions of the width minus 10: 1/3 + 3/9 + 1/3 = 1. For
            // example, at 910 the widths are 300, 100, 100, 100 and 300, plus the 25-pixel column
            // 0, so the total can slightly exceed the list width.
            grd.Columns[1].Width = (width - 10) / 3;
            grd.Columns[2].Width = (width - 10) / 9;
            grd.Columns[3].Width = (width - 10) / 9;
            grd.Columns[4].Width = (width - 10) / 9;
            grd.Columns[5].Width = (width - 10) / 3;
        }
    }
}
