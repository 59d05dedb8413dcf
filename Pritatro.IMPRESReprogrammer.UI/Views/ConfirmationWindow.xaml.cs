/*
 * Shows a modal confirmation dialog listing the devices queued for reprogramming, taken from the
 * shared device view model, with its labels filled from resource strings. While it is open, the
 * application's main window is blurred. Clicking OK or Cancel sets MessageBoxResult, whose setter
 * turns the choice into DialogResult, which closes a dialog opened with ShowDialog. Closing the
 * window removes the blur, so the constructor and Window_Closed must stay paired. Column widths
 * are recomputed from the list's actual width on each resize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.UI.ViewModels;

namespace Pritatro.IMPRESReprogrammer.UI.Views
{
    /// <summary>
    /// Interaction logic for ConfirmationWindow.xaml
    /// </summary>
    public partial class ConfirmationWindow : Window
    {
        /// <summary>
        /// No change callback is registered, so only assignments made through the DefaultResult
        /// wrapper update the default button. Values set by XAML or binding go straight to the
        /// dependency property.
        /// </summary>
        public static readonly DependencyProperty DefaultResultProperty =
            DependencyProperty.Register("DefaultResult", typeof(MessageBoxResult), typeof(ConfirmationWindow),
                                        new UIPropertyMetadata(MessageBoxResult.None));


        private MessageBoxResult result;

        #region public

        public ConfirmationWindow()
        {
            InitializeComponent();

            // background gradient
            //
            var gsc = new GradientStopCollection
                      {
                          new GradientStop(Colors.Silver, 0.0),
                          new GradientStop(Colors.LightGray, 0.01),
                          new GradientStop(Colors.White, 0.4),
                          new GradientStop(Colors.White, 0.6),
                          new GradientStop(Colors.LightGray, 0.95),
                          new GradientStop(Colors.Silver, 1.0)
                      };

            // The dialog uses the shared singleton, so its bindings see the same device state as
            // the rest of the application.
            DataContext = DeviceViewModel.InstanceDevViewModel;
            lstConfirmDeviceInfo.ItemsSource = DeviceViewModel.InstanceDevViewModel.ListOfRepDevices;

            this.Title = GenUtils.GetResourceString("ID_CONFIRMATION"); 
            btnCancel.Content = GenUtils.GetResourceString("ID_CANCEL"); 
            btnOK.Content = GenUtils.GetResourceString("ID_OK"); 
            btnCancel.ToolTip = GenUtils.GetResourceString("ID_CANCEL");
            btnOK.ToolTip = GenUtils.GetResourceString("ID_OK"); 
            tbNote.Text = GenUtils.GetResourceString("ID_Note");
            tbRepNote.Text = GenUtils.GetResourceString("NOTE_Reprogramming");
            lblMessage.Text = GenUtils.GetResourceString("ID_CONFIRM_DEVICE"); 
            // Indexes 0 to 3 must match the column order declared for the grid. The resize handler
            // relies on the same order.
            grd.Columns[0].Header = GenUtils.GetResourceString("ID_ProductType");
            grd.Columns[1].Header = GenUtils.GetResourceString("ID_NumberofPockets");
            grd.Columns[2].Header = GenUtils.GetResourceString("ID_CurVer");
            grd.Columns[3].Header = GenUtils.GetResourceString("ID_NewVer");

            AppLoader loader = AppLoader.GetAppLoader(); 
            // The blur stays on the main window until Window_Closed clears it.
            loader.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect(); 
        }

        #endregion public

        #region private

        public MessageBoxResult MessageBoxResult
        {
            get { return result; }
            private set
            {
                result = value;

                // Any value other than Cancel, including None, counts as acceptance and sets
                // DialogResult to true.
                if (MessageBoxResult.Cancel == result) {
                    DialogResult = false;
                }
                else {
                    DialogResult = true;
                }
            }
        }

        public MessageBoxResult DefaultResult
        {
            get { return (MessageBoxResult)GetValue(DefaultResultProperty); }
            set
            {
                SetValue(DefaultResultProperty, value);

                // For values other than OK and Cancel, neither button's IsDefault is changed.
                switch (value)
                {
                    case MessageBoxResult.OK:
                        btnOK.IsDefault = true;
                        break;
                    case MessageBoxResult.Cancel:
                        btnCancel.IsDefault = true;
                        break;
                    default:
                        break;
                }
            }
        }

        
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held, which is why the state is checked
            // first.
            if (e.LeftButton == MouseButtonState.Pressed) {
                DragMove();
            }
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = MessageBoxResult.Cancel;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = MessageBoxResult.OK;
        }


        #endregion private
        #region Events

        private void Window_Closed(object sender, EventArgs e)
        {
            AppLoader loader = AppLoader.GetAppLoader(); 
            // This undoes the constructor's blur however the window is closed, including when
            // DialogResult is set.
            loader.MainWindow.Effect = null;
        }
        private void lstConfirmDeviceInfo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
          
            double actualWidth = this.lstConfirmDeviceInfo.ActualWidth;
            // Half the list width goes to the first column and the other half is split evenly
            // across the remaining three. For example, a width of 600 gives 300 for column 0 and
            // 100 for each of the others.
            this.grd.Columns[0].Width = (actualWidth * 50) / 100;
            this.grd.Columns[1].Width = ((actualWidth * 50) / 300);
            this.grd.Columns[2].Width = ((actualWidth * 50) / 300);
            this.grd.Columns[3].Width = ((actualWidth * 50) / 300);
        }
        #endregion
    }
}
