/*
 * Holds what is known about one connected device, as listed and shown to the user: identity (name,
 * port, product id, serial), type, pocket count, version and upgrade status. The constructor
 * derives the name, type and pocket count from the product id, and Context.AddMessage later
 * overwrites Type, NumOfPocket and DeviceInformation once the device reports itself. Most status
 * properties call OnPropertyChanged with their own name on every set, so a listener bound to them
 * sees each change. Plain auto-properties such as Name, Port and Serial raise no notification.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using System;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// 
    /// This class is Device information nodes
    ///
    public class DeviceInfo : UINotifier
    {
        private string _UIVersionNum;
        /// <summary>
        /// The new-version and recommendation fields start as empty strings rather than null, so a
        /// binding reads "" before a value is known; the other string fields start null.
        /// </summary>
        private string _NewVersionNum = string.Empty;
        private string _Recommendation = string.Empty;
        private bool _IsUpadtedReq;
        private bool _IsSerialPocketUpadteReq;
        private bool _HasVerDiff;
        private bool _bUpgradeFailed;
        private string _ProgressString;
        private int _Progress;
        private string _statusFileDownLoad;
        private string _statusReprogram;
        private bool _bIsUpdateInProgress;
        private string _Type;
        /// <summary>
        /// Nullable so that an unknown pocket count (null, the BDR default) can be told apart from
        /// a known count of zero.
        /// </summary>
        private uint? _NumOfPocket;

        /// Get or Set Name of Device
        public string Name { get; set; }

        /// Get or Set Type of Device; the list shows it, so a change is notified (a GEN2 charger
        /// reports its tier after it is listed).
        public string Type
        {
            get { return _Type; }
            set
            {
                // The field is written before the notification, so a listener that reads Type in
                // its handler sees the new value.
                _Type = value;
                OnPropertyChanged("Type");
            }
        }

        /// Get or Set Port number of Device
        public string Port { get; set; }

        /// Get or Set PID of Device
        public string PID { get; set; }

        /// Get or Set Serial Number of Device
        public string Serial { get; set; }

        /// Get or Set Product of Device
        public string Product { get; set; }

        /// Get or Set number of pocket; notified, as the charger reports it after it is listed.
        public uint? NumOfPocket
        {
            get { return _NumOfPocket; }
            set
            {
                // Notified even when the new value equals the old one, since the setter does not
                // compare.
                _NumOfPocket = value;
                OnPropertyChanged("NumOfPocket");
            }
        }

        /// <summary>
        /// Gets or sets Version Number
        /// </summary>
        public string[] VersionNum { get; set; }

        /// <summary>
        /// Setting this raises a change notification under the name "UIVersionNum"; the name string
        /// must match the property name for bound listeners to update.
        /// </summary>
        public string UIVersionNum
        {
            get
            {
                return _UIVersionNum;
            }

            set
            {
                _UIVersionNum = value;
                OnPropertyChanged("UIVersionNum");
            }
        }

        public string NewVersionNum
        {
            get
            {
                return _NewVersionNum;
            }

            set
            {
                _NewVersionNum = value;
                OnPropertyChanged("NewVersionNum");
            }
        }

        public string Recommendation
        {
            get
            {
                return _Recommendation;
            }

            set
            {
                _Recommendation = value;
                OnPropertyChanged("Recommendation");
            }
        }

        public bool IsUpadtedReq
        {
            get
            {
                return _IsUpadtedReq;
            }

            set
            {
                _IsUpadtedReq = value;
                OnPropertyChanged("IsUpadtedReq");
            }
        }

        public bool IsSerialPocketUpadteReq
        {
            get
            {
                return _IsSerialPocketUpadteReq;
            }

            set
            {
                _IsSerialPocketUpadteReq = value;
                OnPropertyChanged("IsSerialPocketUpadteReq");

            }
        }

        public bool HasVerDiff
        {
            get
            {
                return _HasVerDiff;
            }

            set
            {
                _HasVerDiff = value;
                OnPropertyChanged("HasVerDiff");
            }
        }

        public bool bUpgradeFailed
        {
            get
            {
                return _bUpgradeFailed;
            }

            set
            {
                _bUpgradeFailed = value;
                OnPropertyChanged("bUpgradeFailed");
            }
        }

        public string ProgressString
        {
            get
            {
                return _ProgressString;
            }

            set
            {
                _ProgressString = value;
                OnPropertyChanged("ProgressString");
            }
        }

        /// <summary>
        /// No range is enforced here; any int is stored and notified as given.
        /// </summary>
        public int Progress
        {
            get
            {
                return _Progress;
            }

            set
            {
                _Progress = value;
                OnPropertyChanged("Progress");
            }
        }
        public string statusFileDownLoad
        {
            get
            {
                return _statusFileDownLoad;
            }

            set
            {
                _statusFileDownLoad = value;
                OnPropertyChanged("statusFileDownLoad");
            }
        }

        public string statusReprogram
        {
            get
            {
                return _statusReprogram;
            }

            set
            {
                _statusReprogram = value;
                OnPropertyChanged("statusReprogram");
            }
        }

        public bool bIsUpdateInProgress
        {
            get
            {
                return _bIsUpdateInProgress;
            }

            set
            {
                _bIsUpdateInProgress = value;
                OnPropertyChanged("bIsUpdateInProgress");
            }
        }

        /// Device Information
        public DateTime[] BuildTime { get; set; }

        /// Device Information
        public string ManufactureNumber { get; set; }

        /// Device Information
        public byte BatteryPresent { get; set; }

        /// Device Information
        public bool IsUpadted { get; set; }

        // gen2 support device information
        public string Gen2BuildVersion { get; set; }

        // gen2 support device information
        public DateTime Gen2BuildTime { get; set; }
        //Gen2 devices only -1 if message is not supported or unknown
        public Byte Gen2hasUnknownId { get; set; }

        /// <summary>
        /// A nested DeviceInfo: Context.AddMessage fills it with the pocket-0 entry of
        /// Gen2DeviceData for GEN2, GEN2V and GEN2E types, and with DeviceData for the others.
        /// </summary>
        public DeviceInfo DeviceInformation { get; set; }

        /// <summary>
        /// Leaves every property at its default, with Type and NumOfPocket null, until a caller
        /// sets them.
        /// </summary>
        public DeviceInfo()
        {
        }

        /// <summary>
        /// Starts from the BDR defaults and overrides them only when productId matches one of the
        /// known adapter types; an unmatched id stays BDR. For example, port "COM3" with an
        /// unmatched id gives a BDR name ending in "(COM3)", Type "BDR" and NumOfPocket null.
        /// </summary>
        public DeviceInfo(string port, string productId, string serial = "", string product = "")
        {
            // Port and the optional strings are stored before the name is built, because the GEN2
            // names read the Product property set here.
            Port = port;
            PID = productId;
            Serial = serial;
            Product = product;

            // Assigning Type and NumOfPocket through their setters raises change notifications
            // even during construction.
            Name = "Pritatro IMPRES BDR (" + port + ")";
            Type = "BDR";
            NumOfPocket = null;

            if (productId == ADAPTER_TYPE.CIU)
            {
                Name = "Pritatro IMPRES CIU (" + port + ")";
                // CIU starts with zero pockets and DUC with two; the GEN2 branches start at zero
                // until the charger reports its count.
                NumOfPocket = (uint)0;
                Type = "CIU";
            }
            else if (productId == ADAPTER_TYPE.DUC)
            {
                Name = "Pritatro IMPRES DUC (" + port + ")";
                NumOfPocket = (uint)2;
                Type = "DUC";
            }
            else if (productId == ADAPTER_TYPE.GEN2_MUC_COMM_MODULE)
            {
                // Built from product, serial and port, so with empty defaults the name holds an
                // empty product and serial around the colon.
                Name = "Pritatro IMPRES GEN2 " + Product + ":" + serial + " (" + port + ")";
                NumOfPocket = (uint)0;
                Type = "GEN2";
            }
            else if (productId == ADAPTER_TYPE.GEN2_SUC_COMM_MODULE)
            {
                Name = "Pritatro IMPRES GEN2 " + Product + ":" + serial + " (" + port + ")";
                NumOfPocket = (uint)0;
                Type = "GEN2";
            }
            else if (productId == ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB)
            {
                Name = "Pritatro IMPRES GEN2 " + Product + ":" + serial + " (" + port + ")";
                NumOfPocket = (uint)0;
                Type = "GEN2";
            }
            else if (productId == ADAPTER_TYPE.GEN2_MUC_DATA_HUB)
            {
                Name = "Pritatro IMPRES GEN2 " + Product + ":" + serial + " (" + port + ")";
                NumOfPocket = (uint)0;
                Type = "GEN2";
            }
            else if (productId == ADAPTER_TYPE.GEN2_DOC_USB_HUB)
            {
                Name = "Pritatro IMPRES GEN2 " + Product + ":" + serial + " (" + port + ")";
                NumOfPocket = (uint)0;
                Type = "GEN2";
            }
            else if (productId == ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC)
            {
                Name = "Pritatro IMPRES GEN2 " + Product + ":" + serial + " (" + port + ")";
                NumOfPocket = (uint)0;
                // The collaborative MUC is the only GEN2 product id that gets the GEN2V type here;
                // the other GEN2 ids get "GEN2", and GEN2E is set only later from reported data.
                Type = "GEN2V";
            }
        }

        /// <summary>
        /// Two entries match when Name, PID and Port all match by string equality; value must be
        /// non-null. This is an overload, not an override of object.Equals, so Equals(object) and
        /// hash-based collections still use reference equality.
        /// </summary>
        public bool Equals(DeviceInfo value)
        {
            return this.Name == value.Name && this.PID == value.PID && this.Port == value.Port;
        }
    }
}
