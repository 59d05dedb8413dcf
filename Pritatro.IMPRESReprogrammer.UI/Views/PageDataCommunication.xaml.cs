/*
 * Runs a firmware upgrade of the selected devices one at a time, in the order of ListOfRepDevices,
 * with nDeviceCount as the index of the current device. Button_Click confirms the run and calls
 * InitiateFileDownload. PrepareDownload fetches the firmware, either at once or through WebClient
 * callbacks, and PrepareProgrammingData then copies it into the shared programEvent, which
 * RemoteEventManager raises with eventResult. Complete, the download failure handlers and the
 * 90-second timer each settle every device flagged bIsUpdateInProgress and then move on to the
 * next index or end the run. All of them hand their work to the dispatcher, and they share the
 * path, isFileExist and programEvent fields, so only one device may be in progress at a time.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Pritatro.IMPRESReprogrammer.DownloadLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using Pritatro.IMPRESReprogrammer.ReprogrammerLib;
using Pritatro.IMPRESReprogrammer.UI.Controls.UserControls;
using Pritatro.IMPRESReprogrammer.UI.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Pritatro.IMPRESReprogrammer.UI.Views
{
    /// <summary>
    /// Interaction logic for PageDataCommunication.xaml
    /// </summary>
    public partial class PageDataCommunication : BasePageControl
    {
        /// <summary>
        /// Turns the downloaded file paths into firmware data through GetUpdateData in
        /// PrepareProgrammingData.
        /// </summary>
        Reprogrammer reprogrammer;
        /// <summary>
        /// A single result object is reused for every request raised, so its OnComplete and
        /// OnUpdate handlers, wired in the constructor, serve every device in the run.
        /// </summary>
        DefaultAsyncRemoteResult eventResult;
        /// <summary>
        /// Request sent to the device. PrepareProgrammingData fills it, and its Token is compared
        /// with the SessionId of each reply in Complete.
        /// </summary>
        ProgramingEvent programEvent;
        /// <summary>
        /// The download helpers set this path through ref. PrepareProgrammingData reads it and
        /// clears it after it has built the firmware data.
        /// </summary>
        private string usbFilePath = string.Empty;
        /// <summary>
        /// Same life cycle as usbFilePath, for the pocket firmware that the DUC and GEN2 device
        /// types need.
        /// </summary>
        private string pocketFilePath = string.Empty;
        /// <summary>
        /// The download helpers set this through ref. True means the file is already in place when
        /// the call returns; false means a WebClient download may still be running or the fetch
        /// failed.
        /// </summary>
        private bool isFileExist;
        /// <summary>
        /// Watchdog for the current device. Progress updates restart it, and if it elapses the
        /// device is marked as timed out.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Index into ListOfRepDevices of the device being processed. Because the field is static,
        /// every instance of this page shares it.
        /// </summary>
        static int nDeviceCount;

        public PageDataCommunication()
        {
            InitializeComponent();
            DataContext = DeviceViewModel.InstanceDevViewModel;// this viewmodel instance initiation
            // The device list control is bound straight to the view model's collection of
            // connected devices.
            ucDataComm.lstDeviceInfo.ItemsSource = DeviceViewModel.InstanceDevViewModel.ListOfConnectedDevices;
            // 90000 ms is 90 seconds. AutoReset keeps its default of true, so the timer would fire
            // again every 90 seconds if Timer_Elapsed did not stop it.
            timer = new System.Timers.Timer();
            // Interval in milliseconds
            timer.Interval = 90000;
            timer.Elapsed += Timer_Elapsed;
            // The handlers are wired once here. Each later request reuses eventResult, so replies
            // from every device arrive in Complete and UpdateStatus.
            reprogrammer = new Reprogrammer();
            eventResult = new DefaultAsyncRemoteResult();
            eventResult.OnComplete += Complete;
            eventResult.OnUpdate += UpdateStatus;
            programEvent = new ProgramingEvent(SitePointHelper.TheSite, SitePointHelper.AnySite);
            // Button captions, tooltips and the notification text are read from the localized
            // resources.
            btnUpgrade.Content = GenUtils.GetResourceString("ID_UPGRADE");
            btnCheckVersion.Content = GenUtils.GetResourceString("ID_CHECK_VER");
            btnUpgrade.ToolTip = GenUtils.GetResourceString("ID_UPGRADE");
            btnCheckVersion.ToolTip = GenUtils.GetResourceString("ID_CHECK_VER");
            tbNotification.Text = GenUtils.GetResourceString("ID_NOTIFICATION");
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the work is posted to the
        /// UI dispatcher before it touches device state or bound properties.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new SendOrPostCallback(delegate (object d)
            {
                // Stopping first keeps the auto-resetting timer from firing again while the next
                // device starts.
                timer.Stop();
                // The next device gets a request of its own, so a late reply to this one is not
                // taken for it.
                programEvent = new ProgramingEvent(SitePointHelper.TheSite, SitePointHelper.AnySite);
                // Every device still flagged as in progress is marked as a timed-out failure, and
                // clearing the flag takes it out of the set that later progress and completion
                // handlers update.
                foreach (var CurrentDevice in DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Where(x => x.bIsUpdateInProgress == true))
                {
                    CurrentDevice.statusReprogram = GenUtils.GetResourceString("UpdateTimeout");
                    CurrentDevice.ProgressString = GenUtils.GetResourceString("ID_UPGRADE_FAILED");
                    PritatroIMPRESLogger.log.Error("TimeOut Occurs during reprogramming");
                    CurrentDevice.bUpgradeFailed = true;
                    CurrentDevice.bIsUpdateInProgress = false;
                }
                // Count - 1 is the last index. With three devices, indexes 0 and 1 move on to the
                // next device, and index 2 ends the run.
                if (nDeviceCount < DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Count-1)
                {
                    nDeviceCount++;
                    InitiateFileDownload(nDeviceCount);
                }
                else
                {
                    // End of the run: the view model is told the upgrade is finished, the upgrade
                    // button is enabled again and the select-all state is refreshed.
                    DeviceViewModel.InstanceDevViewModel.UpgradeComplete = true;
                    DeviceViewModel.InstanceDevViewModel.EnableUpgradeButton();
                    DeviceViewModel.InstanceDevViewModel.CheckUncheckSelectAll();
                }
            }), null);
        }

        /// <summary>
        /// Starts a run for the upgrade button. The count checked below is read after
        /// PrepareDevicesToUpgrade returns.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceViewModel.InstanceDevViewModel.PrepareDevicesToUpgrade();
                // Every run starts at the first device in the list.
                nDeviceCount = 0;

                if (DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Count >= 1)
                {
                    var confirmationWindow = new ConfirmationWindow()
                    {
                        Owner = AppLoader.GetAppLoader().MainWindow,
                    };
                    // With exactly one device, the confirmation window keeps its own default text.
                    if (DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Count > 1)
                    {
                        confirmationWindow.lblMessage.Text = GenUtils.GetResourceString("ID_CONFIRM_DEVICES");
                        confirmationWindow.tbRepNote.Text = GenUtils.GetResourceString("NOTE_Reprogramming_Devices");
                    }

                    // ShowDialog returns bool?, so only an explicit true starts the run; false or
                    // null cancels it.
                    if (confirmationWindow.ShowDialog() == true)
                    {
                        DeviceViewModel.InstanceDevViewModel.UpgradeComplete = false;
                        // The first download is only queued at background priority here. It runs
                        // inside the nested message loop of the modal popup opened next, so the
                        // popup shows while devices are processed.
                        InitiateFileDownload(nDeviceCount);
                            PopUpReprogram popUpReprogram = new PopUpReprogram()
                            {
                                Owner = AppLoader.GetAppLoader().MainWindow,
                            };
                        // Lets a minimize or restore of the popup toggle the main window too.
                        popUpReprogram.StateChanged += PopUpReprogram_StateChanged;
                            popUpReprogram.ShowDialog();
                    }
                }
                else
                {
                    MessageBox.Show(GenUtils.GetResourceString("ID_NO_DEV_SELECTED"), "Select Device!");
                }
            }
            catch (Exception ex)
            {
                // Any exception during setup is only logged; the user gets no message box.
                PritatroIMPRESLogger.log.Error(ex.Message);
            }
        }

        private void btnCheckVersion_Click(object sender, RoutedEventArgs e)
        {
            DeviceViewModel.InstanceDevViewModel.CheckForLatestVersion(message => tbNotification.Text = message);
        }

        /// <summary>
        /// Mirrors the popup's window state onto every MainWindow. While the popup is not
        /// minimized, a minimized main window is maximized and any other is minimized. When the
        /// popup is minimized, a minimized main window goes to Normal and any other is minimized.
        /// For example, minimizing the popup while the main window is Normal minimizes the main
        /// window as well.
        /// </summary>
        private void PopUpReprogram_StateChanged(object sender, EventArgs e)
        {
            // The cast relies on this handler being wired only to the popup window in
            // Button_Click.
            if ((sender as Window).WindowState != WindowState.Minimized)
            {
                foreach (var currentWindow in Application.Current.Windows.OfType<MainWindow>())
                {
                    var mainWindow = (MainWindow)currentWindow;
                    mainWindow.WindowState = (mainWindow.WindowState == WindowState.Minimized) ?  WindowState.Maximized : WindowState.Minimized;

                }
            }
            else
            foreach (var currentWindow in Application.Current.Windows.OfType<MainWindow>())
            {
                var mainWindow = (MainWindow)currentWindow;
                mainWindow.WindowState = (mainWindow.WindowState == WindowState.Minimized) ? WindowState.Normal : WindowState.Minimized;
            }
        }

        /// <summary>
        /// The parameter hides the static field of the same name, so the delegate uses the index
        /// value passed in. Callers keep it within 0..Count-1.
        /// </summary>
        private void InitiateFileDownload(int nDeviceCount)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new SendOrPostCallback(delegate (object d)
            {
                // The flag is set before the download starts, because the progress, completion and
                // timeout handlers find the current device only through bIsUpdateInProgress.
                DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[nDeviceCount].bIsUpdateInProgress = true;
                PrepareDownload(DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[nDeviceCount]);
                // True here means every file this device type needs is already in place, so
                // programming can start without waiting for a WebClient callback.
                if (isFileExist)
                {
                    DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[nDeviceCount].statusFileDownLoad = GenUtils.GetResourceString("ID_FILE_EXISTS");
                    // When PrepareProgrammingData fails, it has already reported a Fail to
                    // Complete, and Complete moves on to the next device.
                    if (PrepareProgrammingData(DeviceViewModel.InstanceDevViewModel.ListOfRepDevices[nDeviceCount] , ref programEvent))
                        InitiateReprogramming(nDeviceCount);
                }
                else
                {
                    // A download under way restarts the timer with its progress; a device that got
                    // no file times out, and the next device follows.
                    timer.Start();
                }
            }), null);
        }

        /// <summary>
        /// Fetches the firmware for one device. DUC, GEN2, GEN2V and GEN2E need a pocket file. DUC
        /// needs a USB file as well, fetched only once the pocket file is present. CIU and unmapped
        /// types need only the USB file. Any exception leaves isFileExist false.
        /// </summary>
        private void PrepareDownload(DeviceInfo deviceInfo)
        {
            try
            {
                var tempDevType = GetDeviceType(deviceInfo.Type);
                FileDownload download = new FileDownload();
                PritatroIMPRESLogger.log.Info("Prepare Download for Device Type " + tempDevType.ToString());

                // When BypassSecurityProtocol returns true for UpdateFile.xml on the update
                // server, the Wget helpers are used and report their result through the refs.
                // Otherwise WebClient downloads run and report through the handlers below.
                if (download.BypassSecurityProtocol(String.Format("{0}/{1}", FileDownload.UpdateServer, "UpdateFile.xml")))
                {

                    if (tempDevType == DeviceType.DUC || tempDevType == DeviceType.GEN2 || tempDevType == DeviceType.GEN2V || tempDevType == DeviceType.GEN2E)
                    {
                        // isFileExist is reset before each helper call, so a true left from an
                        // earlier device or step cannot carry over.
                        isFileExist = false;
                        PritatroIMPRESLogger.log.Info("Start Pocket File Download for " + deviceInfo.Name);
                        download.GetWgetDownloadedPocketFilePath(tempDevType, deviceInfo.NewVersionNum, ref pocketFilePath, ref isFileExist);

                        // For DUC, isFileExist ends up reflecting the USB fetch, so
                        // InitiateFileDownload goes ahead only when both files are present.
                        if (tempDevType == DeviceType.DUC && isFileExist)
                        {
                            isFileExist = false;
                            PritatroIMPRESLogger.log.Info("Start USB File Download for " + deviceInfo.Name);
                            download.GetWgetDownloadedUSBFilePath(tempDevType, deviceInfo.NewVersionNum, ref usbFilePath, ref isFileExist);
                        }
                    }
                    else
                    {
                        isFileExist = false;
                        PritatroIMPRESLogger.log.Info("Start USB File Download for " + deviceInfo.Name);
                        download.GetWgetDownloadedUSBFilePath(tempDevType, deviceInfo.NewVersionNum, ref usbFilePath, ref isFileExist);
                    }
                }
                else
                {
                    if (tempDevType == DeviceType.DUC || tempDevType == DeviceType.GEN2 || tempDevType == DeviceType.GEN2V || tempDevType == DeviceType.GEN2E)
                    {
                        // The pocket client gets the pocket handlers. For a DUC,
                        // DownloadPocketComplete then starts the USB download.
                        WebClient wc = new WebClient();
                        wc.DownloadProgressChanged += Webclient_DownloadPocketFileProgressChanged;
                        wc.DownloadFileCompleted += Webclient_DownloadPocketFileCompleted;
                        isFileExist = false;
                        PritatroIMPRESLogger.log.Info("Start Pocket File Download for " + deviceInfo.Name);
                        download.GetDownloadedPocketFilePath(tempDevType, deviceInfo.NewVersionNum, ref wc, ref pocketFilePath, ref isFileExist);

                        // If the pocket file was reported present straight away, the DUC's USB
                        // download is started here instead of from the pocket completion handler.
                        if (tempDevType == DeviceType.DUC && isFileExist)
                        {
                            WebClient wcUSB = new WebClient();
                            wcUSB.DownloadProgressChanged += Webclient_DownloadProgressChanged;
                            wcUSB.DownloadFileCompleted += Webclient_DownloadFileCompleted;
                            isFileExist = false;
                            PritatroIMPRESLogger.log.Info("Start USB File Download for " + deviceInfo.Name);
                            download.GetDownloadedUSBFilePath(tempDevType, deviceInfo.NewVersionNum, ref wcUSB, ref usbFilePath, ref isFileExist);
                        }
                    } 
                    else
                    {
                        WebClient wc = new WebClient();
                        wc.DownloadProgressChanged += Webclient_DownloadProgressChanged;
                        wc.DownloadFileCompleted += Webclient_DownloadFileCompleted;
                        isFileExist = false;
                        PritatroIMPRESLogger.log.Info("Start USB File Download for " + deviceInfo.Name);
                        download.GetDownloadedUSBFilePath(tempDevType, deviceInfo.NewVersionNum, ref wc, ref usbFilePath, ref isFileExist);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure counts as no file, so InitiateFileDownload starts the timer and the
                // device ends as timed out after 90 seconds.
                isFileExist = false;
                PritatroIMPRESLogger.log.Error(ex.Message);
            }
        }

        private void InitiateReprogramming(int nDeviceCount)
        {
            // eventResult receives the updates and the final reply. The timer then starts so that
            // a device which never answers times out.
            RemoteEventManager.InstanceRemoteEventManager.RaiseEvent(programEvent, eventResult);
            timer.Start();
        }

        /// <summary>
        /// Builds the firmware data from the current usbFilePath and pocketFilePath and copies it,
        /// with the device type and name, into the event passed by ref. Callers always pass the
        /// programEvent field.
        /// </summary>
        private bool PrepareProgrammingData(DeviceInfo deviceInfo, ref ProgramingEvent programevent)
        {
            try
            {
                PritatroIMPRESLogger.log.Info("Prepare Programming Data for " + deviceInfo.Name);
                var tempDevType = GetDeviceType(deviceInfo.Type);
                var fwData = reprogrammer.GetUpdateData(tempDevType, usbFilePath, pocketFilePath);

                programevent.devType = tempDevType;
                programevent.device = deviceInfo.Name;
                programevent.pocketImage = fwData.PocketImage;
                programevent.usbImage = fwData.USBImage;
                programevent.ImageSize = fwData.ImageSize;
                programevent.hexfile = fwData.HexFile;
                // The paths are cleared only on success, so the next device cannot reuse files
                // that were already turned into firmware data.
                usbFilePath = string.Empty;
                pocketFilePath = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(ex.Message);
                // The device fails here: the event, still holding the previous device's firmware,
                // is not raised.
                Complete(new RemoteEventArgs { Result = new DefaultAsyncRemoteResult { State = AsyncRemoteState.Fail }, SessionId = programevent.Token });
                // The false result tells callers not to raise the event.
                return false;
            }
        }

        /// <summary>
        /// Maps the type string to DeviceType by exact, case-sensitive match. Any other string
        /// gives 0, which PrepareDownload handles on the USB-only path.
        /// </summary>
        private DeviceType GetDeviceType(string type)
        {
            DeviceType deviceType = 0;
            switch (type)
            {
                case "CIU": deviceType = DeviceType.CIU;
                    break;
                case "DUC": deviceType = DeviceType.DUC;
                    break;
                case "GEN2": deviceType = DeviceType.GEN2;
                    break;
                case "GEN2V": deviceType = DeviceType.GEN2V;
                    break;
                case "GEN2E": deviceType = DeviceType.GEN2E;
                    break;
                default: deviceType = 0;
                    break;
            }
            return deviceType;
        }

        //Handlers
        private void Complete(RemoteEventArgs e)
        {
            // Receives the final reply through eventResult.OnComplete, and also the Fail that
            // PrepareProgrammingData builds by hand. The work runs on the dispatcher because
            // replies can arrive on other threads.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new SendOrPostCallback(delegate (object d)
            {
                // A reply to a request that already timed out.
                if (e.SessionId != programEvent.Token)
                    return;
                // On success the timer is stopped and the device is shown as current: progress
                // 100, no version difference left, and UIVersionNum set to the version just
                // installed.
                if (e.Result.State == AsyncRemoteState.Success)
                {
                    timer.Stop();
                    foreach (var CurrentDevice in DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Where(x => x.bIsUpdateInProgress == true))
                    {
                        CurrentDevice.statusReprogram = GenUtils.GetResourceString("ID_REPROG_SUCCESSFUL");
                        CurrentDevice.ProgressString = GenUtils.GetResourceString("ID_UPGRADE_COMPLETED");
                        CurrentDevice.Recommendation = GenUtils.GetResourceString("ID_RECOMENDATION_NO_UPDATE");
                        CurrentDevice.Progress = 100;
                        CurrentDevice.IsUpadtedReq = false;
                        CurrentDevice.HasVerDiff = false;
                        CurrentDevice.bUpgradeFailed = false;
                        CurrentDevice.UIVersionNum = CurrentDevice.NewVersionNum;
                        CurrentDevice.bIsUpdateInProgress = false;
                    }
                }
                else if (e.Result.State == AsyncRemoteState.Fail)
                {
                    // The Message text of a failure is used as a resource key with the same name.
                    // Any other text falls back to ID_FAILED_REPROG.
                    foreach (var CurrentDevice in DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Where(x => x.bIsUpdateInProgress == true))
                    {
                        // The case labels must match the reported text exactly, including its
                        // spelling and case.
                        switch (e.Result.Message)
                        {
                            case "DeviceIsNotFound": CurrentDevice.statusReprogram = GenUtils.GetResourceString("DeviceIsNotFound");
                                break;
                            case "InvalidRequest": CurrentDevice.statusReprogram = GenUtils.GetResourceString("InvalidRequest");
                                break;
                            case "DeviceIsNotReady": CurrentDevice.statusReprogram = GenUtils.GetResourceString("DeviceIsNotReady");
                                break;
                            case "FailedToWriteDataToDevice": CurrentDevice.statusReprogram = GenUtils.GetResourceString("FailedToWriteDataToDevice");
                                break;
                            case "CIUIntenalError": CurrentDevice.statusReprogram = GenUtils.GetResourceString("CIUIntenalError");
                                break;
                            case "DUCIntenalError": CurrentDevice.statusReprogram = GenUtils.GetResourceString("DUCIntenalError");
                                break;
                            case "PocketNotAvailable": CurrentDevice.statusReprogram = GenUtils.GetResourceString("PocketNotAvailable");
                                break;
                            case "TimeoutReached": CurrentDevice.statusReprogram = GenUtils.GetResourceString("TimeoutReached");
                                break;
                            case "BatteryInPocketCannotReprogram": CurrentDevice.statusReprogram = GenUtils.GetResourceString("BatteryInPocketCannotReprogram");
                                break;
                            case "InvalidMessageSize": CurrentDevice.statusReprogram = GenUtils.GetResourceString("InvalidMessageSize");
                                break;
                            case "InvalidFieldValue": CurrentDevice.statusReprogram = GenUtils.GetResourceString("InvalidFieldValue");
                                break;
                            case "MessageLengthError": CurrentDevice.statusReprogram = GenUtils.GetResourceString("MessageLengthError");
                                break;
                            case "CRCError": CurrentDevice.statusReprogram = GenUtils.GetResourceString("CRCError");
                                break;
                            case "MessageOutofSequence": CurrentDevice.statusReprogram = GenUtils.GetResourceString("MessageOutofSequence");
                                break;
                            case "InvalidMessageReceived": CurrentDevice.statusReprogram = GenUtils.GetResourceString("InvalidMessageReceived");
                                break;
                            case "ReprogrammingError": CurrentDevice.statusReprogram = GenUtils.GetResourceString("ReprogrammingError");
                                break;
                            default: CurrentDevice.statusReprogram = GenUtils.GetResourceString("ID_FAILED_REPROG");
                                break;
                        }
                        CurrentDevice.ProgressString = GenUtils.GetResourceString("ID_UPGRADE_FAILED");
                        CurrentDevice.bUpgradeFailed = true;
                        CurrentDevice.bIsUpdateInProgress = false;
                    }
                    timer.Stop();
                }
                // Every reply that reaches this point, including one whose state is neither
                // Success nor Fail, moves the run on to the next device or ends it.
                if (nDeviceCount < DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Count - 1)
                {
                    nDeviceCount++;
                    InitiateFileDownload(nDeviceCount);
                }
                else
                {
                    DeviceViewModel.InstanceDevViewModel.UpgradeComplete = true;
                    DeviceViewModel.InstanceDevViewModel.EnableUpgradeButton();
                    DeviceViewModel.InstanceDevViewModel.CheckUncheckSelectAll();
                }
            }), null);
        }
        /// <summary>
        /// Reached through eventResult.OnUpdate. The Message is used as a resource key, and updates
        /// are ignored once the result reports completion.
        /// </summary>
        private void UpdateStatus(RemoteEventArgs e)
        {
            if (!e.Result.IsCompleted)
            {
                UpdateProgress(GenUtils.GetResourceString(e.Result.Message), e.Result.ProgressRatio);
            }
        }

        /// <summary>
        /// Shared by the reprogramming updates and both WebClient progress handlers. Stopping and
        /// then starting the timer restarts the 90-second countdown, so it measures time with no
        /// progress rather than total time. For example, an update at 80 seconds moves the timeout
        /// to 170 seconds.
        /// </summary>
        private void UpdateProgress(string message, int progressRatio)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new SendOrPostCallback(delegate (object d)
            {
                foreach (var CurrentDevice in DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Where(x => x.bIsUpdateInProgress == true))
                {
                    CurrentDevice.ProgressString = message;
                    CurrentDevice.Progress = progressRatio;
                }
                timer.Stop();
                timer.Start();
            }), null);

        }
        /// <summary>
        /// Completion of a USB firmware download, which is the last file for every device type that
        /// needs one.
        /// </summary>
        private void Webclient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            DownloadComplete(e);
        }
        private void Webclient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100 and is shown with the downloading-firmware
            // text.
            UpdateProgress(GenUtils.GetResourceString("ID_DOWNLOADING_FW"),e.ProgressPercentage);
        }

        /// <summary>
        /// Completes a USB download. On success it builds the firmware data for the current device
        /// and raises the request. On error it deletes the partial file, marks the device as failed
        /// and moves on.
        /// </summary>
        private void DownloadComplete(System.ComponentModel.AsyncCompletedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new SendOrPostCallback(delegate (object d)
            {
                if (e.Error == null)
                {
                    timer.Stop();
                    foreach (var CurrentDevice in DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Where(x => x.bIsUpdateInProgress == true))
                    {
                        CurrentDevice.statusFileDownLoad = GenUtils.GetResourceString("ID_DOWNLOAD_SUCCESSFUL");
                        CurrentDevice.Progress = 100;
                        // A failure has already gone to Complete as a Fail, and Complete moves the
                        // run on, so returning here keeps the event from being raised.
                        if (!PrepareProgrammingData(CurrentDevice, ref programEvent))
                            return;
                    }

                    // The request is raised once, after the in-progress device has had its data
                    // built.
                    RemoteEventManager.InstanceRemoteEventManager.RaiseEvent(programEvent, eventResult);
                    timer.Start();
                }
                else
                {
                    foreach (var CurrentDevice in DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Where(x => x.bIsUpdateInProgress == true))
                    {
                        // The partial file is removed so that no later step reads it; the path is
                        // cleared only when the file existed.
                        if (File.Exists(usbFilePath))
                        {
                            File.Delete(usbFilePath);
                           usbFilePath = string.Empty;
                        }
                        CurrentDevice.statusFileDownLoad = GenUtils.GetResourceString("ID_FAILED_DOWNLOAD");
                        CurrentDevice.statusReprogram = GenUtils.GetResourceString("ID_UNABLE_TO_REPROGRAM");
                        PritatroIMPRESLogger.log.Error(e.Error.Message);
                        CurrentDevice.bUpgradeFailed = true;
                        CurrentDevice.bIsUpdateInProgress = false;
                    }
                    timer.Stop();
                    // Same rule as in Complete: move on to the next index, or end the run after
                    // the last device.
                    if (nDeviceCount < DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Count - 1)
                    {
                        nDeviceCount++;
                        InitiateFileDownload(nDeviceCount);
                    }
                    else
                    {
                        DeviceViewModel.InstanceDevViewModel.UpgradeComplete = true;
                        DeviceViewModel.InstanceDevViewModel.EnableUpgradeButton();
                        DeviceViewModel.InstanceDevViewModel.CheckUncheckSelectAll();
                    }
                }
            }), null);
        }
        /// <summary>
        /// Completion of a pocket firmware download.
        /// </summary>
        private void Webclient_DownloadPocketFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            DownloadPocketComplete(e);
        }
        private void Webclient_DownloadPocketFileProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Pocket download progress restarts the watchdog the same way USB progress does.
            UpdateProgress(GenUtils.GetResourceString("ID_DOWNLOAD_POCKET_FW"), e.ProgressPercentage);
        }

        /// <summary>
        /// Completes a pocket download. For a DUC it starts the USB download, and the request is
        /// raised later by DownloadComplete. For the GEN2 types it builds the firmware data and
        /// raises the request at once. Other types are skipped. On error it deletes the partial
        /// file and moves on.
        /// </summary>
        private void DownloadPocketComplete(System.ComponentModel.AsyncCompletedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new SendOrPostCallback(delegate (object d)
            {
                if (e.Error == null)
                {
                    timer.Stop();
                    foreach (var CurrentDevice in DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Where(x => x.bIsUpdateInProgress == true))
                    {
                        CurrentDevice.statusFileDownLoad = GenUtils.GetResourceString("ID_DOWNLOAD_SUCCESSFUL");
                        CurrentDevice.Progress = 100;

                    DeviceType tempDevType = GetDeviceType(CurrentDevice.Type);
                    if (tempDevType == DeviceType.DUC)
                    {
                        FileDownload download = new FileDownload();
                        // The route is chosen the same way as in PrepareDownload.
                        if (download.BypassSecurityProtocol(String.Format("{0}/{1}", FileDownload.UpdateServer, "UpdateFile.xml")))
                        {
                            isFileExist = false;
                            PritatroIMPRESLogger.log.Info("Start USB File Download for " + CurrentDevice.Name);
                            download.GetWgetDownloadedUSBFilePath(tempDevType, CurrentDevice.NewVersionNum, ref usbFilePath, ref isFileExist);
                        }
                        else
                        {
                            // The USB client uses the USB handlers, so DownloadComplete prepares
                            // the data and raises the request once this file arrives.
                            WebClient wc = new WebClient();
                            wc.DownloadProgressChanged += Webclient_DownloadProgressChanged;
                            wc.DownloadFileCompleted += Webclient_DownloadFileCompleted;
                            isFileExist = false;
                            PritatroIMPRESLogger.log.Info("Start USB File Download for " + CurrentDevice.Name);
                            download.GetDownloadedUSBFilePath(tempDevType, CurrentDevice.NewVersionNum, ref wc, ref usbFilePath, ref isFileExist);
                        }
                    }
                    else if (tempDevType != DeviceType.GEN2 && tempDevType != DeviceType.GEN2V && tempDevType != DeviceType.GEN2E)
                    {
                        // Device types that use no pocket file have nothing to program from this
                        // download.
                        continue;
                    }
                    else
                    {
                     // A failure has already been reported to Complete, which moves the run on, so
                     // the request is not raised.
                     if (!PrepareProgrammingData(CurrentDevice, ref programEvent))
                         continue;
                     RemoteEventManager.InstanceRemoteEventManager.RaiseEvent(programEvent, eventResult);
                        timer.Start();
                    }
                }
                    
                }
                else
                {
                    foreach (var CurrentDevice in DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Where(x => x.bIsUpdateInProgress == true))
                    {
                        // The partial pocket file is removed before the device is marked as
                        // failed.
                        if (File.Exists(pocketFilePath))
                        {
                            File.Delete(pocketFilePath);
                            pocketFilePath = string.Empty;
                        }
                        CurrentDevice.statusFileDownLoad = GenUtils.GetResourceString("ID_FAILED_DOWNLOAD");
                        CurrentDevice.statusReprogram = GenUtils.GetResourceString("ID_UNABLE_TO_REPROGRAM");
                        PritatroIMPRESLogger.log.Error(e.Error.Message);
                        CurrentDevice.bUpgradeFailed = true;
                        CurrentDevice.bIsUpdateInProgress = false;
                    }
                    timer.Stop();
                    // Moves on to the next device, or ends the run after the last one, just as
                    // Complete does.
                    if (nDeviceCount < DeviceViewModel.InstanceDevViewModel.ListOfRepDevices.Count - 1)
                    {
                        nDeviceCount++;
                        InitiateFileDownload(nDeviceCount);
                    }
                    else
                    {
                        DeviceViewModel.InstanceDevViewModel.UpgradeComplete = true;
                        DeviceViewModel.InstanceDevViewModel.EnableUpgradeButton();
                        DeviceViewModel.InstanceDevViewModel.CheckUncheckSelectAll();
                    }
                }
            }), null);
        }
    }
}
