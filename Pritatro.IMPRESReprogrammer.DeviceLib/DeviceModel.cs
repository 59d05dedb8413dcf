/*
 * Keeps the set of serial-port devices found through WMI (Win32_PnPEntity), gives each one a
 * Context keyed by its COM port name, and runs two background loops that pick and process messages
 * for every registered context. EnumPorts scans at startup, and GetPortInfoOnAdding and
 * GetPortInfoOnRemoving react to plug events; all three use _computerDevices, which maps a rebuilt
 * device id to a COM port name, so a known port is not reported twice. DeviceHandler_AddDevice
 * turns a DeviceInfo into an adapter and Context, stores it in ComManagerList, starts the threads
 * when they are not running and starts the context. GetContextByName resolves a display name or an
 * "ID:" label (through _port_Idmaps, filled by SetPortIdPair) to a context, which is how
 * programming requests reach a device. Removing the last port clears both loop flags.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;
using System.Text;
using System.Threading;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Singleton reached only through Instance(), since the constructor is private. ComManagerList
    /// is shared by the public methods and the two worker threads, which take its lock for each
    /// pass.
    /// </summary>
    public class DeviceModel
    {
        /// <summary>
        /// Created by the first Instance() call and returned by every later call.
        /// </summary>
        private static DeviceModel _instance;
        /// <summary>
        /// Created with ProcessMessageThread in DeviceHandler_AddDevice while
        /// IsPickingThreadRunning is false, and runs PickMessage until that flag is cleared.
        /// </summary>
        private Thread PickingMessageThread;
        /// <summary>
        /// Loop condition for ProcessMessage; cleared when the last port is removed or by Stop.
        /// </summary>
        public bool IsProcessThreadRunning = false;
        private Thread ProcessMessageThread;

        /// <summary>
        /// Loop condition for PickMessage, and also the test that decides whether
        /// DeviceHandler_AddDevice creates a new pair of threads.
        /// </summary>
        private bool IsPickingThreadRunning = false;
        /// <summary>
        /// Matched as a substring of the second DeviceID segment in EnumPorts to set
        /// IsProgramCommModuleNeeded.
        /// </summary>
        public const string REGISTER_GEN2_DEFAULT_STRING = "VID_04B4&PID_0003";
        /// <summary>
        /// Set by EnumPorts when a PORTS or USB entity matches REGISTER_GEN2_DEFAULT_STRING; no
        /// code here sets it back to false.
        /// </summary>
        public bool IsProgramCommModuleNeeded = false;

        /// <summary>
        /// Stores the port and name diffrent ports connected
        /// </summary>
        private Dictionary<string, COMPortManager> ComManagerList = new Dictionary<string, COMPortManager>();

        /// <summary>
        /// Maps a rebuilt id of the form "USB\VID&amp;PID\serial" to a COM port name such as
        /// "COM7". Entries are added by EnumPorts and GetPortInfoOnAdding and removed by
        /// GetPortInfoOnRemoving. The ContainsValue checks on the port name keep a port already
        /// listed from being reported again.
        /// </summary>
        private Dictionary<string, string> _computerDevices = new Dictionary<string, string>();

        /// <summary>
        /// Stores the port id map, which used to reference the actual port
        /// </summary>
        private Dictionary<string, string> _port_Idmaps = new Dictionary<string, string>();

        /// <summary>
        /// Runs once, from the first Instance() call. From then on, incoming ProgramingEvents reach
        /// ProgramingEventHandler.
        /// </summary>
        private DeviceModel()
        {
            // The device side of an upgrade: the UI raises a ProgramingEvent naming the device.
            RemoteEventManager.InstanceRemoteEventManager.Register<ProgramingEvent>(new DelegateReference<ProgramingEvent>(ProgramingEventHandler));
            // Register is called before Start, so the handler is already listed when the manager
            // starts.
            RemoteEventManager.InstanceRemoteEventManager.Start();
        }

        /// <summary>
        /// Hands the request to the named device's context, whose available state starts the
        /// reprogramming; an unknown name is answered at once.
        /// </summary>
        private void ProgramingEventHandler(ProgramingEvent programingEvent)
        {
            // Accepts either an "ID:" label or a "Name (COMx)" display name, and gives null when
            // neither resolves to a registered port.
            Context context = GetContextByName(programingEvent.device);
            if (context == null)
            {
                // The event is answered as completed and failed with the message
                // "DeviceIsNotFound", and no context is touched.
                RemoteEventManager.InstanceRemoteEventManager.Response(programingEvent, new DefaultAsyncRemoteResult
                {
                    IsCompleted = true,
                    State = AsyncRemoteState.Fail,
                    Message = "DeviceIsNotFound"
                });
                return;
            }
            // The event itself travels in Tag, so the receiving context holds the object it was
            // asked about.
            StateMessage message = new StateMessage();
            message.DeviceMessage = MessageType.ReprogramBegin;
            message.Tag = programingEvent;
            context.SendMessage(message);
        }

        /// <summary>
        /// Worker thread method that picks the incoming messages from all the ports.
        /// </summary>
        private void PickMessage()
        {
            // Each pass walks every registered port in turn; the loop ends only after the flag has
            // been cleared and the current pass has finished.
            while (IsPickingThreadRunning)
            {
                // Any exception is swallowed, so one failing context does not end the thread. The
                // next pass starts again from the first port.
                try
                {
                    // Holding the list lock for a whole pass makes adds and removes wait until the
                    // pass ends. It also keeps this loop and ProcessMessage from running their
                    // passes at the same time, because both lock the same list.
                    lock (ComManagerList)
                    {
                        foreach (var com in ComManagerList)
                        {
                            // A port manager can hold a null Context, because
                            // DeviceHandler_AddDevice registers the manager even when the PID
                            // matched none of its adapter branches.
                            if (com.Value.Context != null)
                            {
                                com.Value.Context.PickMessage();
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // Private Function to process the list of messages from all the ports (Thread method to process the messages)
        private void ProcessMessage()
        {
            // Same pattern as PickMessage, but calls ProcessMessage on each context. It shares the
            // list lock with PickMessage, so the two loops take turns rather than overlapping.
            while (IsProcessThreadRunning)
            {
                try
                {
                    lock (ComManagerList)
                    {
                        foreach (var com in ComManagerList)
                        {
                            if (com.Value.Context != null)
                            {
                                com.Value.Context.ProcessMessage();
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The first call builds the model, which also registers the event handler and starts
        /// remote event handling; later calls return that same object.
        /// </summary>
        public static DeviceModel Instance()
        {
            if (_instance == null)
            {
                _instance = new DeviceModel();
            }
            return _instance;
        }

        /// <summary>
        /// Method to enumerate the port list and update the device list.
        /// </summary>
        public ObservableCollection<DeviceInfo> EnumPorts()
        {
            // On an exception the catch logs it and the collection is returned holding whatever
            // devices were added before the failure.
            ObservableCollection<DeviceInfo> devices = new ObservableCollection<DeviceInfo>();
            try
            {
                // Order matters: the first entry found inside the DeviceID's second segment
                // becomes the port type, because the search loop breaks at the first hit.
                string[] Pids = { ADAPTER_TYPE.BDR, ADAPTER_TYPE.CIU, ADAPTER_TYPE.DUC,
                    ADAPTER_TYPE.GEN2_MUC_COMM_MODULE, ADAPTER_TYPE.GEN2_SUC_COMM_MODULE,
                    ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB, ADAPTER_TYPE.GEN2_MUC_DATA_HUB,
                    ADAPTER_TYPE.GEN2_DOC_USB_HUB, ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC };

                string suspectPortId = string.Empty;
                string PortName = string.Empty;
                string serial = string.Empty;
                string devDescription = string.Empty;
                string portType = string.Empty;
                string portId;
                string[] DevDeviceIDSplit = null;
                // Every PnP entity is read. A DeviceID such as "USB\VID_1111&PID_2222\ABC123"
                // splits into ["USB", "VID_1111&PID_2222", "ABC123"].
                var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
                foreach (var queryObj in searcher.Get())
                {
                    // Upper-casing happens before the split, so the Contains tests compare against
                    // upper-case text whatever case WMI reports.
                    DevDeviceIDSplit = queryObj["DeviceID"].ToString().ToUpper().Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    // The first segment is tested with Contains, not equality, so any bus name
                    // that includes "PORTS" or "USB" qualifies.
                    if ((DevDeviceIDSplit[0].Contains("PORTS") && DevDeviceIDSplit[1].Contains(DeviceModel.REGISTER_GEN2_DEFAULT_STRING)) ||
                        (DevDeviceIDSplit[0].Contains("USB") && DevDeviceIDSplit[1].Contains(DeviceModel.REGISTER_GEN2_DEFAULT_STRING)))
                    {
                        IsProgramCommModuleNeeded = true;
                    }

                    // Find the device type from the PID in the DeviceId
                    portType = string.Empty;
                    // The per-entity values are reset here so that an earlier entity's serial or
                    // description is not carried into this one.
                    serial = string.Empty;
                    devDescription = string.Empty;
                    foreach (string pid in Pids)
                    {
                        if (DevDeviceIDSplit[1].Contains(pid))
                        {
                            portType = pid;
                            break;
                        }
                    }

                    // Entities whose second segment contains none of the known PIDs are skipped
                    // entirely.
                    if (!string.IsNullOrEmpty(portType))
                    {
                        // Starting from the 1st port name
                        if (queryObj["Name"] != null)
                        {
                            suspectPortId = queryObj["Name"].ToString();
                            if (suspectPortId.Contains("(COM"))
                            {
                                // The text between the first '(' and the first ')' becomes the
                                // port. For "USB Serial Port (COM7)", '(' is at 16 and ')' at 21,
                                // giving Substring(17, 4) = "COM7".
                                PortName = suspectPortId.Substring(suspectPortId.IndexOf('(') + 1, suspectPortId.IndexOf(')') - suspectPortId.IndexOf('(') - 1);
                                // A port already in _computerDevices is blanked so the final check
                                // skips it, which keeps repeated scans from listing it twice.
                                if (_computerDevices.ContainsValue(PortName))
                                {
                                    PortName = string.Empty;
                                }
                                else if (DevDeviceIDSplit[1].Contains(ADAPTER_TYPE.GEN2_MUC_COMM_MODULE) ||
                                    DevDeviceIDSplit[1].Contains(ADAPTER_TYPE.GEN2_SUC_COMM_MODULE) ||
                                    DevDeviceIDSplit[1].Contains(ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB) ||
                                    DevDeviceIDSplit[1].Contains(ADAPTER_TYPE.GEN2_MUC_DATA_HUB) ||
                                    DevDeviceIDSplit[1].Contains(ADAPTER_TYPE.GEN2_DOC_USB_HUB) ||
                                    DevDeviceIDSplit[1].Contains(ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC))
                                {
                                    unsafe
                                    {
                                        // The third DeviceID segment is used as the serial. It is
                                        // compared with the serial names the CyUsbSerial library
                                        // reports.
                                        serial = DevDeviceIDSplit[2];

                                        byte NumberOfDevices;
                                        ASCIIEncoding asen = new ASCIIEncoding();
                                        Cypress.CY_DEVICE_INFO deviceInfo = new Cypress.CY_DEVICE_INFO();
                                        // The device count is written through a pointer, which is
                                        // why this block is unsafe. When the count is zero the
                                        // search is skipped and the port is kept with an empty
                                        // description.
                                        Cypress.CyUsbSerial.CyGetListofDevices(&NumberOfDevices);
                                        if (NumberOfDevices != 0)
                                        {
                                            devDescription = string.Empty;
                                            // The loop stops at the first device whose serial name
                                            // equals the DeviceID serial.
                                            for (byte i = 0; i < NumberOfDevices; i++)
                                            {
                                                // Get Device Information
                                                Cypress.CyUsbSerial.CyGetDeviceInfo(i, &deviceInfo);

                                                // Only entries whose DeviceBlock is SerialBlock_MFG
                                                // are compared; any other entry is passed over.
                                                if (deviceInfo.DeviceBlock == Cypress.CY_DEVICE_SERIAL_BLOCK.SerialBlock_MFG)
                                                {
                                                    // Get Device Serial ID
                                                    byte[] temp = new byte[256];
                                                    // 256 bytes are copied from the native SerialName
                                                    // pointer and decoded as ASCII, and the NUL
                                                    // characters are removed before the comparison.
                                                    System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)deviceInfo.SerialName, temp, 0, 256);
                                                    var deviceSerialIDString = asen.GetString(temp).Replace("\0", string.Empty);

                                                    // Get Device Product Description
                                                    if (serial == deviceSerialIDString)
                                                    {
                                                        // The same buffer is reused for the product name,
                                                        // which becomes the description shown in DeviceInfo.
                                                        System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)deviceInfo.ProductName, temp, 0, 256);
                                                        devDescription = asen.GetString(temp).Replace("\0", string.Empty);
                                                        break;
                                                    }
                                                }
                                            }
                                            // When the search ran and found no matching serial,
                                            // the port is dropped.
                                            if (string.IsNullOrEmpty(devDescription))
                                            {
                                                PortName = string.Empty;
                                            }
                                        }
                                    }
                                }
                                // Three segments are needed because the serial segment forms part
                                // of the key.
                                if (!string.IsNullOrEmpty(PortName) && DevDeviceIDSplit != null && DevDeviceIDSplit.Length >= 3)
                                {
                                    // Only the first two '&' parts are kept.
                                    // "VID_1111&PID_2222&MI_00" with serial "ABC123" becomes the
                                    // key "USB\VID_1111&PID_2222\ABC123", whatever the entity's
                                    // first segment was.
                                    var DevVidPidSplit = DevDeviceIDSplit[1].Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                    portId = "USB\\" + DevVidPidSplit[0] + "&" + DevVidPidSplit[1] + "\\" + DevDeviceIDSplit[2];
                                    DeviceInfo val = new DeviceInfo(PortName, portType, serial, devDescription);
                                    // The key recorded here is the one GetPortInfoOnRemoving
                                    // rebuilds from a removal notice.
                                    _computerDevices.Add(portId, PortName);
                                    devices.Add(val);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the method still returns the collection.
                PritatroIMPRESLogger.log.Error(ex.Message);
            }
            return devices;
        }


        /// <summary>
        /// Used when a device plugged in and gets notification.
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DeviceInfo GetPortInfoOnAdding(string pid, string value)
        {
            // The scan picks the first USB or PORTS entity whose second segment occurs inside
            // value and whose COM port is not yet known. The port type comes from pid rather than
            // from the DeviceID.
            try
            {
                string suspectPortId = string.Empty;
                string PortName = string.Empty;
                string serial = string.Empty;
                string devDescription = string.Empty;
                string portId;
                string[] DevDeviceIDSplit = null;
                var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
                foreach (var queryObj in searcher.Get())
                {
                    DevDeviceIDSplit = queryObj["DeviceID"].ToString().ToUpper().Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    // Unlike EnumPorts, the first segment must equal "USB" or "PORTS" exactly.
                    if (DevDeviceIDSplit[0] == "USB" || DevDeviceIDSplit[0] == "PORTS")
                    {
                        // The match is a substring test of this entity's VID/PID segment against
                        // the caller's notification text.
                        if (value.Contains(DevDeviceIDSplit[1]))
                        {
                            // Get port name and enter loop
                            if (queryObj["Name"] != null)
                            {
                                suspectPortId = queryObj["Name"].ToString();
                                if (suspectPortId.Contains("(COM"))
                                {
                                    // The same parenthesis extraction as EnumPorts: "Device
                                    // (COM4)" gives "COM4".
                                    PortName = suspectPortId.Substring(suspectPortId.IndexOf('(') + 1, suspectPortId.IndexOf(')') - suspectPortId.IndexOf('(') - 1);

                                    // A port already recorded is skipped and the search moves to
                                    // the next entity, rather than ending.
                                    if (_computerDevices.ContainsValue(PortName))
                                    {
                                        PortName = string.Empty;
                                        continue;
                                    }

                                    // Types other than the GEN2 types take the first matching port
                                    // without a serial check. The break keeps DevDeviceIDSplit and
                                    // PortName set to this entity.
                                    if (pid != ADAPTER_TYPE.GEN2_MUC_COMM_MODULE &&
                                        pid != ADAPTER_TYPE.GEN2_SUC_COMM_MODULE &&
                                        pid != ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB &&
                                        pid != ADAPTER_TYPE.GEN2_MUC_DATA_HUB &&
                                        pid != ADAPTER_TYPE.GEN2_DOC_USB_HUB &&
                                        pid != ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        unsafe
                                        {
                                            // The serial must be found among the library's
                                            // SerialBlock_MFG devices before a GEN2 port is
                                            // accepted.
                                            serial = DevDeviceIDSplit[2];

                                            byte NumberOfDevices;
                                            ASCIIEncoding asen = new ASCIIEncoding();
                                            Cypress.CY_DEVICE_INFO deviceInfo = new Cypress.CY_DEVICE_INFO();
                                            // The count comes back through a pointer; when it is
                                            // zero, the code falls through to blanking PortName
                                            // and the search continues.
                                            Cypress.CyUsbSerial.CyGetListofDevices(&NumberOfDevices);
                                            if (NumberOfDevices != 0)
                                            {
                                                for (byte i = 0; i < NumberOfDevices; i++)
                                                {
                                                    // Get Device Information
                                                    Cypress.CyUsbSerial.CyGetDeviceInfo(i, &deviceInfo);

                                                    if (deviceInfo.DeviceBlock == Cypress.CY_DEVICE_SERIAL_BLOCK.SerialBlock_MFG)
                                                    {
                                                        // Get Device Serial ID
                                                        byte[] temp = new byte[256];
                                                        System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)deviceInfo.SerialName, temp, 0, 256);
                                                        var deviceSerialIDString = asen.GetString(temp).Replace("\0", string.Empty);

                                                        // Get Device Product Description
                                                        if (serial == deviceSerialIDString)
                                                        {
                                                            System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)deviceInfo.ProductName, temp, 0, 256);
                                                            devDescription = asen.GetString(temp).Replace("\0", string.Empty);
                                                            break;
                                                        }
                                                    }
                                                }
                                                // Leaving the outer loop here keeps PortName and
                                                // DevDeviceIDSplit pointing at the entity whose
                                                // serial matched.
                                                if (!string.IsNullOrEmpty(devDescription))
                                                {
                                                    break;
                                                }
                                            }
                                            // Without a description this port is not taken, and
                                            // the search goes on.
                                            PortName = string.Empty;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // PortName is left non-empty only when a break ended the loop, so an empty name
                // means no new port was found.
                if (string.IsNullOrEmpty(PortName))
                {
                    return null;
                }

                // DevDeviceIDSplit still holds the matched entity, so the key is built the same
                // way as in EnumPorts.
                if (DevDeviceIDSplit != null && DevDeviceIDSplit.Length >= 3)
                {
                    var DevVidPidSplit = DevDeviceIDSplit[1].Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    portId = "USB\\" + DevVidPidSplit[0] + "&" + DevVidPidSplit[1] + "\\" + DevDeviceIDSplit[2];
                    DeviceInfo val = new DeviceInfo(PortName, pid, serial, devDescription);
                    // Recording the key here is what allows the later removal notice for this
                    // device to find its port.
                    _computerDevices.Add(portId, PortName);
                    return val;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a duplicate key, is logged and reported to the caller as
                // null.
                PritatroIMPRESLogger.log.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the id that was recorded on add from a '#'-separated notice.
        /// "USB#VID_1111&amp;PID_2222#ABC123#..." gives "USB\VID_1111&amp;PID_2222\ABC123". There
        /// is no catch here, so a value with fewer than three '#' parts, or a second part without
        /// two '&amp;' parts, throws to the caller.
        /// </summary>
        public DeviceInfo GetPortInfoOnRemoving(string pid, string value)
        {
            string[] Remove_DevDeviceIDSplit = value.ToUpper().Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            string[] Remove_VidPidSplit = Remove_DevDeviceIDSplit[1].Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            string Remove_PortID = Remove_DevDeviceIDSplit[0] + "\\" + Remove_VidPidSplit[0] + "&" + Remove_VidPidSplit[1] + "\\" + Remove_DevDeviceIDSplit[2];
            string Remove_PortName = string.Empty;
            // Only ids recorded by EnumPorts or GetPortInfoOnAdding resolve; anything else gives
            // null.
            if (_computerDevices.ContainsKey(Remove_PortID))
            {
                Remove_PortName = _computerDevices[Remove_PortID];
            }

            if (string.IsNullOrEmpty(Remove_PortName))
            {
                return null;
            }
            else
            {
                // Only the port and pid are known at this point, so the serial and description are
                // left empty. Removing the key lets the same device be reported again when it is
                // plugged back in.
                DeviceInfo val = new DeviceInfo(Remove_PortName, pid, "", "");
                _computerDevices.Remove(Remove_PortID);
                return val;
            }
        }


        /// <summary>
        /// Add the device to the list of device got connected, a worker thread reads the message
        /// sent from the remote ports.
        /// </summary>
        /// <param name="_DeviceInfo"></param>
        /// <param name="IsSendBatteryReadMessage"></param>
        public void DeviceHandler_AddDevice(DeviceInfo _DeviceInfo , bool IsSendBatteryReadMessage)
        {
            // Logged before any check, so a duplicate port is still logged.
            PritatroIMPRESLogger.log.Info(string.Format("Device Name:{0}", _DeviceInfo.Name));
            try
            {
                // A port that is already registered keeps its first context, and this call does
                // nothing.
                if (ComManagerList.ContainsKey(_DeviceInfo.Port))
                {
                    return;
                }

                Context context = null;
                StateMessage message = null;
                // Each PID chooses an adapter class and the connect message's type and pocket
                // count: BDR has 1, DUC has 2, and the others have 0. Only BDR takes
                // IsSendBatteryReadMessage, and only the GEN2 types pass the serial.
                if (_DeviceInfo.PID == ADAPTER_TYPE.BDR)
                {
                    BDRAdapter bdrAdapter = new BDRAdapter(_DeviceInfo.Name, _DeviceInfo.Port);
                    bdrAdapter.DeviceType = ADAPTER_TYPE.BDR;
                    context = new Context(bdrAdapter);
                    context.IsSendBatteryReadMessage = IsSendBatteryReadMessage;
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    message.DeviceType = "BDR";
                    message.NumberOfPocket = 1;

                }
                else if (_DeviceInfo.PID == ADAPTER_TYPE.CIU)
                {
                    CIUAdapter ciuAdapter = new CIUAdapter(_DeviceInfo.Name, _DeviceInfo.Port);
                    ciuAdapter.DeviceType = ADAPTER_TYPE.CIU;
                    context = new Context(ciuAdapter);
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    message.DeviceType = "CIU";
                    message.NumberOfPocket = 0;
                }
                else if (_DeviceInfo.PID == ADAPTER_TYPE.DUC)
                {
                    DUCAdapter ducAdapter = new DUCAdapter(_DeviceInfo.Name, _DeviceInfo.Port);
                    ducAdapter.DeviceType = ADAPTER_TYPE.DUC;
                    context = new Context(ducAdapter);
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    message.DeviceType = "DUC";
                    message.NumberOfPocket = 2;
                }
                else if (_DeviceInfo.PID == ADAPTER_TYPE.GEN2_MUC_COMM_MODULE)
                {
                    GEN2Adapter gen2Adapter = new GEN2Adapter(_DeviceInfo.Name, _DeviceInfo.Port, _DeviceInfo.Serial);
                    gen2Adapter.DeviceType = ADAPTER_TYPE.GEN2_MUC_COMM_MODULE;
                    context = new Context(gen2Adapter);
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    message.DeviceType = "GEN2";
                    message.NumberOfPocket = 0;
                }
                else if (_DeviceInfo.PID == ADAPTER_TYPE.GEN2_SUC_COMM_MODULE)
                {
                    GEN2Adapter gen2Adapter = new GEN2Adapter(_DeviceInfo.Name, _DeviceInfo.Port, _DeviceInfo.Serial);
                    gen2Adapter.DeviceType = ADAPTER_TYPE.GEN2_SUC_COMM_MODULE;
                    context = new Context(gen2Adapter);
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    message.DeviceType = "GEN2";
                    message.NumberOfPocket = 0;
                }
                else if (_DeviceInfo.PID == ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB)
                {
                    GEN2Adapter gen2Adapter = new GEN2Adapter(_DeviceInfo.Name, _DeviceInfo.Port, _DeviceInfo.Serial);
                    gen2Adapter.DeviceType = ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB;
                    context = new Context(gen2Adapter);
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    message.DeviceType = "GEN2";
                    message.NumberOfPocket = 0;
                }
                else if (_DeviceInfo.PID == ADAPTER_TYPE.GEN2_MUC_DATA_HUB)
                {
                    GEN2Adapter gen2Adapter = new GEN2Adapter(_DeviceInfo.Name, _DeviceInfo.Port, _DeviceInfo.Serial);
                    gen2Adapter.DeviceType = ADAPTER_TYPE.GEN2_MUC_DATA_HUB;
                    context = new Context(gen2Adapter);
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    message.DeviceType = "GEN2";
                    message.NumberOfPocket = 0;
                }
                else if (_DeviceInfo.PID == ADAPTER_TYPE.GEN2_DOC_USB_HUB)
                {
                    GEN2Adapter gen2Adapter = new GEN2Adapter(_DeviceInfo.Name, _DeviceInfo.Port, _DeviceInfo.Serial);
                    gen2Adapter.DeviceType = ADAPTER_TYPE.GEN2_DOC_USB_HUB;
                    context = new Context(gen2Adapter);
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    message.DeviceType = "GEN2";
                    message.NumberOfPocket = 0;
                }
                else if (_DeviceInfo.PID == ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC)
                {
                    GEN2Adapter gen2Adapter = new GEN2Adapter(_DeviceInfo.Name, _DeviceInfo.Port, _DeviceInfo.Serial);
                    gen2Adapter.DeviceType = ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC;
                    context = new Context(gen2Adapter);
                    message = new StateMessage();
                    message.ConnectMessage = MessageType.ConnectDevice;
                    message.DeviceName = _DeviceInfo.Name;
                    // This is the only GEN2 branch that reports the type "GEN2V"; the others
                    // report "GEN2".
                    message.DeviceType = "GEN2V";
                    message.NumberOfPocket = 0;
                }
                // The port name is the key, and it is the same text GetContextByName extracts from
                // a "Name (COMx)" display name.
                COMPortManager portManager = new COMPortManager();
                portManager.Context = context;
                portManager.ComName = _DeviceInfo.Port;
                portManager.DeviceName = _DeviceInfo.Name;
                // Locked because the worker threads walk this list under the same lock.
                lock (ComManagerList)
                {
                    ComManagerList.Add(_DeviceInfo.Port, portManager);
                }

                // New threads are made only for the first device, or after removals have cleared
                // the flags.
                if (IsPickingThreadRunning == false)
                {
                    PickingMessageThread = new Thread(new ThreadStart(PickMessage));
                    PickingMessageThread.Name = "PickingMsg";
                    ProcessMessageThread = new Thread(new ThreadStart(ProcessMessage));
                    ProcessMessageThread.Name = "ProcessMsg";

                    // Each flag is set before its thread starts, so the thread's loop condition is
                    // already true on its first check.
                    IsPickingThreadRunning = true;
                    PickingMessageThread.Start();
                    IsProcessThreadRunning = true;
                    ProcessMessageThread.Start();
                }
                // The context is started only after it is registered and the loops are running.
                // For a PID that matched no branch, context and message are still null, the
                // exception from this call is logged by the catch, and the port entry added above
                // stays in the list.
                context.Start(message);
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Set the port for the id in the port map
        /// </summary>
        /// <param name="port"></param>
        /// <param name="id"></param>
        public void SetPortIdPair(string port, string id)
        {
            // An id maps to a single port, so setting the same id again replaces its earlier port.
            lock (_port_Idmaps)
            {
                _port_Idmaps[id] = port;
            }
        }

        /// <summary>
        /// Resolves the name forms used by the UI; an empty or null name gives null.
        /// </summary>
        public Context GetContextByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Any name containing "ID:" is treated as an id label and never falls back to the
            // parenthesis form.
            if (name.Contains("ID:"))
            {
                // Case: ID: xxxx
                var port = this.PortFromId(name);
                // The id is tried as given first, and then with the fixed prefix put before the
                // trimmed name.
                if (!string.IsNullOrEmpty(port) && ComManagerList.ContainsKey(port))
                {
                    return ComManagerList[port].Context;
                }

                port = this.PortFromId("Pritatro " + name.Trim());
                if (!string.IsNullOrEmpty(port) && ComManagerList.ContainsKey(port))
                {
                    return ComManagerList[port].Context;
                }

                return null;
            }

            // The last parentheses are used, so "Scanner (COM3)" has '(' at 8 and ')' at 13 and
            // gives Substring(9, 4) = "COM3".
            int indexFirst = name.LastIndexOf('(');
            int indexLast = name.LastIndexOf(')');
            // Gives null when both parentheses are missing, when only '(' is present, or when ')'
            // comes before '('.
            if (indexFirst >= indexLast)
            {
                return null;
            }

            // Case: Device Name (COm3)
            var key = name.Substring(indexFirst + 1, indexLast - indexFirst - 1).Trim();
            if (!string.IsNullOrEmpty(key) && ComManagerList.ContainsKey(key))
            {
                return ComManagerList[key].Context;
            }

            return null;
        }

        /// <summary>
        /// Get the port from the port map with the id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string PortFromId(string id)
        {
            // Returns null when the id has no port.
            lock (_port_Idmaps)
            {
                if (_port_Idmaps.ContainsKey(id))
                {
                    return _port_Idmaps[id];
                }
            }

            return null;
        }

        /// <summary>
        /// Device got removed or closed
        /// </summary>
        /// <param name="_DeviceInfo"></param>
        public void DeviceHandler_RemoveDevice(DeviceInfo _DeviceInfo)
        {
            // Unknown ports are ignored, so removing the same device twice is harmless.
            if (!ComManagerList.ContainsKey(_DeviceInfo.Port))
            {
                return;
            }

            COMPortManager portmanager = ComManagerList[_DeviceInfo.Port];
            if (portmanager == null)
            {
                return;
            }

            try
            {
                // If Stop throws, the id mapping below is not removed, but the second try still
                // unregisters the port.
                portmanager.Context.Stop();

                // Only the first id that points at this port is removed. The break also ends the
                // enumeration right after Remove changes the dictionary.
                foreach (var val in _port_Idmaps)
                {
                    if (val.Value == _DeviceInfo.Port)
                    {
                        lock (_port_Idmaps)
                        {
                            _port_Idmaps.Remove(val.Key);
                        }
                        break;
                    }
                }
            }
            catch { }

            try
            {
                lock (ComManagerList)
                {
                    ComManagerList.Remove(_DeviceInfo.Port);
                }

                // With no ports left, both loops end after their current pass; the next
                // DeviceHandler_AddDevice creates a new pair.
                if (ComManagerList.Count < 1)
                {
                    //All Devices disconnected
                    IsPickingThreadRunning = false;
                    IsProcessThreadRunning = false;
                }

                portmanager = null;

            }
            catch
            {

            }
        }

        /// <summary>
        /// Stop all the operation and stop the worker thread. Dispose all the objectes.
        /// </summary>
        public void Stop()
        {
            // The flags are cleared first so the loops end after their current pass. Every context
            // is then stopped and the list emptied under the lock, while _computerDevices and
            // _port_Idmaps keep their entries.
            IsPickingThreadRunning = false;
            IsProcessThreadRunning = false;
            lock (ComManagerList)
            {
                foreach (var com in ComManagerList)
                {
                    com.Value.Context.Stop();
                }

                ComManagerList.Clear();
            }
        }
    }
}
