using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Pritatro.IMPRESReprogrammer.DownloadLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Pritatro.IMPRESReprogrammer.UI.ViewModels
{
    /// <summary>
    /// The connected chargers and the ones chosen for an upgrade. Uses no WPF type: changes from
    /// the device threads are posted to the SynchronizationContext it was created on (the UI
    /// thread), or made inline where there is none.
    /// </summary>
    public class DeviceViewModel : UINotifier
    {
        private static DeviceViewModel _instance;
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;
        private bool upgradeComplete = true;
        private bool isUpgradeEnabled;
        private bool isAllSelected;
        private UpdateFile lastUpdateFile;

        private DeviceViewModel()
        {
            ListOfConnectedDevices = new ObservableCollection<DeviceInfo>();
            ListOfRepDevices = new ObservableCollection<DeviceInfo>();
            EventSet.GetInstance().RealTimeDeviceEventHandler += DeviceDetected;
        }

        public static DeviceViewModel InstanceDevViewModel
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DeviceViewModel();
                }
                return _instance;
            }
        }

        public ObservableCollection<DeviceInfo> ListOfConnectedDevices { get; private set; }

        /// <summary>
        /// The devices of the running upgrade, in order.
        /// </summary>
        public ObservableCollection<DeviceInfo> ListOfRepDevices { get; private set; }

        /// <summary>
        /// False while an upgrade runs.
        /// </summary>
        public bool UpgradeComplete
        {
            get { return upgradeComplete; }
            set { upgradeComplete = value; OnPropertyChanged("UpgradeComplete"); }
        }

        /// <summary>
        /// Bound to the Upgrade button; set by EnableUpgradeButton.
        /// </summary>
        public bool IsUpgradeEnabled
        {
            get { return isUpgradeEnabled; }
            private set { isUpgradeEnabled = value; OnPropertyChanged("IsUpgradeEnabled"); }
        }

        /// <summary>
        /// Bound to the select-all box: checking it selects every device that has a newer version.
        /// </summary>
        public bool IsAllSelected
        {
            get { return isAllSelected; }
            set
            {
                isAllSelected = value;
                OnPropertyChanged("IsAllSelected");
                foreach (DeviceInfo device in ListOfConnectedDevices.Where(d => d.HasVerDiff))
                {
                    device.IsUpadtedReq = value;
                }
            }
        }

        /// <summary>
        /// Lists the chargers connected at start and starts each one's device side.
        /// </summary>
        public void Getdevices()
        {
            foreach (DeviceInfo device in DeviceModel.Instance().EnumPorts())
            {
                AddDevice(device);
            }
        }

        public void ProcessDeviceInsert(string productId, string deviceName)
        {
            DeviceInfo device = DeviceModel.Instance().GetPortInfoOnAdding(productId, deviceName);
            if (device != null)
            {
                AddDevice(device);
            }
        }

        public void ProcessDeviceRemove(string productId, string deviceName)
        {
            DeviceInfo device = DeviceModel.Instance().GetPortInfoOnRemoving(productId, deviceName);
            if (device == null)
            {
                return;
            }
            DeviceModel.Instance().DeviceHandler_RemoveDevice(device);
            foreach (DeviceInfo listed in ListOfConnectedDevices.Where(d => d.Port == device.Port).ToList())
            {
                ListOfConnectedDevices.Remove(listed);
            }
            EnableUpgradeButton();
        }

        /// <summary>
        /// Reads UpdateFile.xml from the update server and gives each device the newest version
        /// listed for its type and a recommendation (a device that reports later gets them then).
        /// notify, when given, is told when the server cannot be read.
        /// </summary>
        public void CheckForLatestVersion(Action<string> notify)
        {
            FileDownload download = new FileDownload();
            WebClient webclient = new WebClient();
            UpdateFile updateFile = null;
            string updateFileUri = string.Format("{0}/{1}", FileDownload.UpdateServer, "UpdateFile.xml");
            // Where TLS to the server fails, wget fetches the file, as it does the firmware files.
            if (download.BypassSecurityProtocol(updateFileUri))
            {
                // wget would save beside an earlier UpdateFile.xml under another name.
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "UpdateFile.xml");
                download.DownloadUpdateFile(updateFileUri);
                updateFile = download.GetFile();
            }
            else if (download.DownloadFile(FileDownload.UpdateServer, "UpdateFile.xml", AppDomain.CurrentDomain.BaseDirectory + "UpdateFile.xml", ref webclient))
            {
                updateFile = download.GetFile();
            }
            if (updateFile == null)
            {
                PritatroIMPRESLogger.log.Error("UpdateFile.xml could not be read");
                notify?.Invoke(GenUtils.GetResourceString("ID_SERVER_UNREACHABLE"));
                return;
            }
            lastUpdateFile = updateFile;
            foreach (DeviceInfo device in ListOfConnectedDevices)
            {
                ShowNewestVersion(device);
            }
            EnableUpgradeButton();
        }

        /// <summary>
        /// Gives the device the newest version that the last check read for its type, and a
        /// recommendation; a device that has not reported its version yet is not compared.
        /// </summary>
        private void ShowNewestVersion(DeviceInfo device)
        {
            DeviceType type;
            Device listed = lastUpdateFile != null && !string.IsNullOrEmpty(device.UIVersionNum) && Enum.TryParse(device.Type, out type) ? lastUpdateFile.Devices.FirstOrDefault(d => d.DeviceType == type) : null;
            VersionInfo newest = listed == null ? null : listed.Versions.OrderBy(v => v.Text, Comparer<string>.Create(CompareVersions)).LastOrDefault();
            if (newest == null)
            {
                return;
            }
            device.NewVersionNum = newest.Text;
            device.HasVerDiff = CompareVersions(newest.Text, device.UIVersionNum) > 0;
            device.Recommendation = GenUtils.GetResourceString(device.HasVerDiff ? "ID_RECOMENDATION_UPDATE" : "ID_RECOMENDATION_NO_UPDATE");
        }

        /// <summary>
        /// ListOfRepDevices becomes the selected devices that have a newer version.
        /// </summary>
        public void PrepareDevicesToUpgrade()
        {
            ListOfRepDevices.Clear();
            foreach (DeviceInfo device in ListOfConnectedDevices.Where(d => d.IsUpadtedReq && d.HasVerDiff))
            {
                device.bUpgradeFailed = false;
                device.bIsUpdateInProgress = false;
                device.Progress = 0;
                ListOfRepDevices.Add(device);
            }
        }

        /// <summary>
        /// The Upgrade button is enabled when no upgrade runs and a device with a newer version is
        /// selected.
        /// </summary>
        public void EnableUpgradeButton()
        {
            IsUpgradeEnabled = UpgradeComplete && ListOfConnectedDevices.Any(d => d.IsUpadtedReq && d.HasVerDiff);
        }

        /// <summary>
        /// Sets the select-all box from the devices: checked when every device with a newer
        /// version is selected.
        /// </summary>
        public void CheckUncheckSelectAll()
        {
            var upgradable = ListOfConnectedDevices.Where(d => d.HasVerDiff).ToList();
            isAllSelected = upgradable.Count > 0 && upgradable.All(d => d.IsUpadtedReq);
            OnPropertyChanged("IsAllSelected");
        }

        /// <summary>
        /// Closes every device and stops the event manager.
        /// </summary>
        public void Stop()
        {
            DeviceModel.Instance().Stop();
            RemoteEventManager.InstanceRemoteEventManager.Stop();
        }

        private void AddDevice(DeviceInfo device)
        {
            device.PropertyChanged += DeviceSelectionChanged;
            ListOfConnectedDevices.Add(device);
            DeviceModel.Instance().DeviceHandler_AddDevice(device, false);
        }

        private void DeviceSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsUpadtedReq" || e.PropertyName == "HasVerDiff")
            {
                EnableUpgradeButton();
                CheckUncheckSelectAll();
            }
        }

        /// <summary>
        /// A device answered: its version and pockets (and, for GEN2, the tier it reported) go to
        /// the list, with the newest version for them, on the UI thread.
        /// </summary>
        private void DeviceDetected(object sender, DetectedDeviceArgs e)
        {
            SendOrPostCallback update = state =>
            {
                foreach (DeviceInfo device in ListOfConnectedDevices.Where(d => d.Port == e.PortName))
                {
                    device.UIVersionNum = e.Version;
                    device.NumOfPocket = (uint)e.NumberOfPockets;
                    if (!string.IsNullOrEmpty(e.Gen2Tier))
                    {
                        device.Type = e.Gen2Tier;
                    }
                    ShowNewestVersion(device);
                }
            };
            if (uiContext != null)
            {
                uiContext.Post(update, null);
            }
            else
            {
                update(null);
            }
        }

        /// <summary>
        /// Compares versions by their numbers in order, so "V02.10" is newer than "V02.9".
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            var left = Regex.Matches(a ?? "", @"\d+").Cast<Match>().Select(m => long.Parse(m.Value)).ToList();
            var right = Regex.Matches(b ?? "", @"\d+").Cast<Match>().Select(m => long.Parse(m.Value)).ToList();
            for (int i = 0; i < Math.Min(left.Count, right.Count); i++)
            {
                if (left[i] != right[i])
                {
                    return left[i].CompareTo(right[i]);
                }
            }
            return left.Count.CompareTo(right.Count);
        }
    }
}
