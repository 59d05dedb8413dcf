using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;


namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// This class is Context
    /// </summary>
    public class Context
    {
        private IDeviceAdapter _Adapter;
        private PriorityQueue<PriorityLevel, object> MessageList = new PriorityQueue<PriorityLevel, object>();
        private System.Timers.Timer timeoutTimer = new System.Timers.Timer();
        int iTimeoutCanRunning;
        private const int TimeoutInterval = 1000; //1000msec (1sec)

        // Timer interval is incremented by 100 Milli Seconds on every iteration
        private int ChargerConnectedTimeout = 0;

        // Lock to Update the interval of ChargerConnectedTimeout
        private object connectedTimeoutLock = new object();
        private const int ChargerConnectedTimeoutInterval = 5000;

        // Held while a message is processed and while the charger check changes the state
        private readonly object stateLock = new object();

        // Device Information variables
        private DeviceInfo _DeviceNode = new DeviceInfo();
        private string gen2Tier = "GEN2";

        // State information
        bool IsPickingThreadRunning;
        bool IsProcessThreadRunning;

        /// <summary>
        /// This is ChargerConnected process thread
        /// This thread will repeatedly check for
        ///  any faults with the charger connectivity
        /// </summary>
        private Task ChargerConnectedThread;

        /// When the charger is connected
        /// the charger connected thread will
        /// be turned ON from this flag
        /// When the charger is not connected,
        /// this flag will be turned OFF
        private bool IsChargerConnectedThreadRunning;

        /// Constructor
        public Context(IDeviceAdapter adapter)
        {
            Adapter = adapter;
        }

        /// This delegate handles context start
        private delegate void StartContextHandler(StateMessage message);

        /// Get or Set the Adapter with the context
        public IDeviceAdapter Adapter
        {
            get
            {
                return _Adapter;
            }

            set
            {
                _Adapter = value;
            }
        }

        /// <summary>
        /// Gets or sets Is the battery read
        /// message (0xD1) should be sent
        /// </summary>
        public bool IsSendBatteryReadMessage { get; set; }

        /// <summary>
        /// Does the device upgrade in progress
        /// </summary>
        public bool IsUpgradeInProgress { get; set; }

        ///<summary>
        /// Gets or sets refresh_info
        ///</summary>
        public bool refresh_info { get; set; }

        /// Get or Set the device node information
        public DeviceInfo DeviceNode
        {
            get
            {
                return _DeviceNode;
            }

            set
            {
                _DeviceNode = value;
            }
        }

        /// <summary>
        /// This is Current state for the process 
        /// </summary>
        public IState CurrentState { get; set; }

        /// Get or Set the Gen2 tier values
        public string Gen2Tier
        {
            get
            {
                return gen2Tier;
            }

            set
            {
                gen2Tier = value;
            }
        }

        /// Start the current context
        public void Start(StateMessage message)
        {
            if (message == null)
            {
                return;
            }

            // The handler is added on every call and only one removal happens in Stop, so calling
            // Start twice on one context makes each elapsed tick enqueue twice.
            timeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(timeoutTimer_Elapsed);
            timeoutTimer.Interval = TimeoutInterval;
            // The timer is configured but left stopped; a timeout only counts once TimeoutStart is
            // called, for GEN2 that is with the 5000 ms charger window below.
            TimeoutStop();

            //
            // Start context
            new StartContextHandler(GetAdapterDetails).BeginInvoke(message, null, null);
        }

        /// Get the Adapter related information
        private void GetAdapterDetails(StateMessage message)
        {
            // Open Adapter port
            if (Adapter != null)
            {
                // A failed open returns early and leaves both thread flags false, so PickMessage
                // and ProcessMessage do nothing for this context.
                if (Adapter.Open() == false)
                {
                    return;
                }
            }

            // BDR or CIU
            if (message.DeviceType == "BDR")
            {
                BDRDeviceAvailableState state = new BDRDeviceAvailableState();
                state.IsSendDeviceInfoMessage = true;
                SetState(state);
            }
            else if (message.DeviceType == "CIU")
            {
                CIUDeviceAvailableState state = new CIUDeviceAvailableState();
                state.IsSendDeviceInfoMessage = true;
                SetState(state);
            }
            else if (message.DeviceType == "DUC")
            {
                DUCDeviceAvailableState state = new DUCDeviceAvailableState();
                state.IsSendDeviceInfoMessage = true;
                SetState(state);
            }
            else if (message.DeviceType == "GEN2" || message.DeviceType == "GEN2V" || message.DeviceType == "GEN2E")
            {
                GEN2Adapter adapter = (GEN2Adapter)Adapter;
                IsUpgradeInProgress = false;
                // This changes the caller's message object, not a copy.
                message.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReprogram;
                Adapter.WriteMessage(message);
                //Charging Check - all States
                IsChargerConnectedThreadRunning = true;
                ChargerConnectedThread = new Task(ChargerConnected);
                ChargerConnectedThread.Start();
                TimeoutStart(ChargerConnectedTimeoutInterval);
                 
                GEN2DeviceAvailableState state = new GEN2DeviceAvailableState();
                state.IsSendDeviceInfoMessage = true;
                SetState(state);
            }

            // These flags are set only after the first state has had DoEntry, so messages are not
            // read or processed against a half-built state.
            IsPickingThreadRunning = true;
            IsProcessThreadRunning = true;
        }

        /// Setting the new state
        public void SetState(IState state)
        {
            // DoExit of the old state always runs before DoEntry of the new one; a null state is
            // allowed and just clears the machine.
            if (CurrentState != null)
            {
                CurrentState.DoExit(this);
            }

            CurrentState = state;

            if (CurrentState != null)
            {
                CurrentState.DoEntry(this);
            }
        }

        /// <summary>
        /// Handle the event raised for timeOut
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Arguments</param>
        private void timeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The same lock guards TimeoutStart and TimeoutStop, so a tick that races a restart or
            // stop sees the updated flag.
            lock (timeoutTimer)
            {
                // The flag makes each TimeoutStart produce at most one TimeoutEvent even though
                // the timer keeps ticking until stopped.
                if (iTimeoutCanRunning == 1)
                {
                    // Time out has occured here.....
                    // Send time out message.....
                    StateMessage message = new StateMessage();
                    message.DeviceMessage = MessageType.TimeoutEvent;
                    // The timeout uses Normal priority, so it is handled after higher-priority
                    // messages that were already queued.
                    MessageList.Enqueue(PriorityLevel.Normal, message);

                    // Stop the further time out messages
                    iTimeoutCanRunning = 0;
                }
            }
        }

        /// <summary>
        /// Starting the time start with interval of 1000
        /// </summary>
        public void TimeoutStart()
        {
            lock (timeoutTimer)
            {
                iTimeoutCanRunning = 1;
                // Stopping before changing Interval restarts the full period, so calling this
                // again pushes the deadline back.
                timeoutTimer.Stop();
                timeoutTimer.Interval = TimeoutInterval;
                timeoutTimer.Start();
            }
        }

        /// <summary>
        /// Starting the time out with parameter msec (time out interval)
        /// 1000 ms ---- 1 sec
        /// 50 ms --- 50 msec
        /// </summary>
        /// <param name="msec">int value</param>
        public void TimeoutStart(double msec)
        {
            lock (timeoutTimer)
            {
                iTimeoutCanRunning = 1;
                timeoutTimer.Stop();
                timeoutTimer.Interval = msec;
                timeoutTimer.Start();
            }
        }

        /// <summary>
        /// Stopping the timer
        /// </summary>
        public void TimeoutStop()
        {
            lock (timeoutTimer)
            {
                iTimeoutCanRunning = 0;
                timeoutTimer.Stop();
            }
        }

        /// <summary>
        /// Picking the message from the device and adding 
        /// them to the context message list
        /// </summary>
        public void PickMessage()
        {
            if (IsPickingThreadRunning)
            {
                object message = null;

                if (Adapter != null)
                {
                    // Reading from the adapter thread
                    message = Adapter.ReadMessage();
                    if (message != null)
                    {
                        MessageList.Enqueue(PriorityLevel.Normal, message);
                    }
                }
            }
        }

        /// <summary>
        /// Processing the message fro the context message list
        /// </summary>
        public void ProcessMessage()
        {
            if (IsProcessThreadRunning)
            {
                if (CurrentState == null)
                {
                    return;
                }

                // Dequeue takes the highest-priority message first; a null result means nothing
                // was waiting and the call is a no-op.
                object message = MessageList.Dequeue();
                if (message != null)
                {
                    lock (stateLock)
                    try
                    {
                        CurrentState.ProcessMessage(message, this);
                    }
                    catch (Exception ex)
                    {
                        PritatroIMPRESLogger.log.Error(ex.Message);
                        // Any exception from a state resets the machine to the available state for
                        // the adapter's product id; unknown ids leave the current state unchanged.
                        if (Adapter != null)
                        {
                            if (Adapter.DeviceType == ADAPTER_TYPE.BDR)
                            {
                                BDRDeviceAvailableState state = new BDRDeviceAvailableState();
                                SetState(state);
                            }

                            if (Adapter.DeviceType == ADAPTER_TYPE.CIU)
                            {
                                CIUDeviceAvailableState state = new CIUDeviceAvailableState();
                                SetState(state);
                            }

                            if (Adapter.DeviceType == ADAPTER_TYPE.DUC)
                            {
                                DUCDeviceAvailableState state = new DUCDeviceAvailableState();
                                SetState(state);
                            }


                            // Every GEN2 product id, 1606 to 1611, falls back to the same GEN2
                            // available state.
                            if (Adapter.DeviceType == ADAPTER_TYPE.GEN2_MUC_COMM_MODULE ||
                                Adapter.DeviceType == ADAPTER_TYPE.GEN2_SUC_COMM_MODULE ||
                                Adapter.DeviceType == ADAPTER_TYPE.GEN2_MUC_CHARGE_HUB ||
                                Adapter.DeviceType == ADAPTER_TYPE.GEN2_MUC_DATA_HUB ||
                                Adapter.DeviceType == ADAPTER_TYPE.GEN2_DOC_USB_HUB ||
                                Adapter.DeviceType == ADAPTER_TYPE.GEN2_COLLABORATIVE_MUC)
                            {

                                GEN2DeviceAvailableState state = new GEN2DeviceAvailableState();
                                SetState(state);
                            }
                        }
                    }
                }
            }
        }

        /// Get the GEN2 device type from device name
        private string GetGen2DeviceTypeFromName(string DeviceName)
        {
            string deviceType = string.Empty;

            // GEN2E and GEN2V must be tested before GEN2, because a name with either one also
            // contains GEN2. A name with none of these gives an empty string.
            if (DeviceName.Contains("GEN2E"))
            {
                deviceType = "GEN2E";
            }
            else if (DeviceName.Contains("GEN2V")) //V need to be checked before Gen2
            {
                deviceType = "GEN2V";
            }
            else if (DeviceName.Contains("GEN2"))
            {
                deviceType = "GEN2";
            }

            return deviceType;
        }

        /// <summary>
        /// Adding state message to the context message list
        /// </summary>
        /// <param name="message">State message type</param>
        public void AddMessage(StateMessage message)
        {
            switch (message.ConnectMessage)
            {
                case MessageType.ConnectDevice:
                    {
                        DeviceNode.Name = message.DeviceName;
                        if (!String.IsNullOrEmpty(message.DeviceType))
                        {
                            DeviceNode.Type = message.DeviceType;
                        }
                        else
                        {
                            // An empty type is taken from the name, so a GEN2-family name still
                            // routes to the pocket handling below.
                            DeviceNode.Type = GetGen2DeviceTypeFromName(DeviceNode.Name);
                        }
                        gen2Tier = DeviceNode.Type;

                        DeviceNode.NumOfPocket = (uint)message.NumberOfPocket;
                        if (DeviceNode.Type == "GEN2" || DeviceNode.Type == "GEN2V"  || DeviceNode.Type == "GEN2E")
                        {
                            // Gen2DeviceData needs at least NumberOfPocket entries, and at least
                            // one even when the count is zero, because entry 0 is always read.
                            for (int pocketIndex = 0; pocketIndex < message.NumberOfPocket; pocketIndex++)
                            {
                                if (message.Gen2DeviceData[pocketIndex].Gen2BuildVersion == "Unknown Device Information")
                                {
                                    // Any pocket reporting unknown information is shown as an
                                    // error on the first entry only, since that is the one kept as
                                    // DeviceInformation.
                                    message.Gen2DeviceData[0].Gen2BuildVersion = "Pocket Error";
                                    break;
                                }
                            }
                            DeviceNode.DeviceInformation = message.Gen2DeviceData[0];
                        }
                        else
                        {
                            DeviceNode.DeviceInformation = message.DeviceData;
                        }
                    }

                    break;
                case MessageType.ConnectBattery:
                    break;
                case MessageType.DisconnectDevice:
                    break;
                case MessageType.DisconnectBattery:
                    break;
                case MessageType.Quit:
                    break;
                case MessageType.RefreshDevice:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Send message to the list
        /// </summary>
        /// <param name="message">State message</param>
        public void SendMessage(StateMessage message)
        {
            MessageList.Enqueue(PriorityLevel.Normal, message);
        }

        /// <summary>
        /// Send message to the list with prioritized
        /// </summary>
        /// <param name="level">Piority level</param>
        /// <param name="message">State message</param>
        public void SendMessage(PriorityLevel level, StateMessage message)
        {
            MessageList.Enqueue(level, message);
        }
        
        /// <summary>
        /// Resets the interval value of ChargerConnectedTimeout to zero
        /// </summary>
        public void ResetChargerConnectedTimeout()
        {
            lock (connectedTimeoutLock)
            {
                ChargerConnectedTimeout = 0;
            }
        }

        /// <summary>
        /// Checks whether the charger is properly connected to the device or not
        /// </summary>
        private void ChargerConnected()
        {
            // count is the poll step in milliseconds: 50 steps of 100 ms fill the 5000 ms window
            // before the charger presence check.
            int count = 100;
            int main_count = 0;
            // This cast throws unless the adapter is a GEN2Adapter; the thread is started only on
            // the GEN2 path.
            GEN2Adapter adapter = (GEN2Adapter)Adapter;
            StateMessage StateMessage = new StateMessage();

            refresh_info = false;

            while (IsChargerConnectedThreadRunning)
            {
                int currentTimeout;
                lock (connectedTimeoutLock)
                {
                    currentTimeout = ChargerConnectedTimeout;
                }

                // Check whether the timer interval is time out or not
                // (Time out interval is 5 Seconds)
                if (currentTimeout < ChargerConnectedTimeoutInterval)
                {
                    Thread.Sleep(count);
                    {
                        lock (connectedTimeoutLock)
                        {
                            ChargerConnectedTimeout += count;
                        }
                    }

                    main_count += count;
                    // main_count wraps every 1000 ms only while no upgrade runs; during an upgrade
                    // it just keeps growing.
                    if ((!IsUpgradeInProgress) && (main_count >= TimeoutInterval))
                    {
                        main_count = 0;
                    }
                    continue;
                }
                else
                {
                    // The window is reset before the check, so the next presence check comes about
                    // 5 seconds later whatever the result is.
                    ResetChargerConnectedTimeout();
                    // It means whether the charger is connected or not, 
                    // waits for 5 seconds
                    if (IsUpgradeInProgress == false)
                    {
                        // A state change happens only when the charger is present and no upgrade
                        // is running; otherwise the loop waits for the next window.
                        if (adapter.IsChargerPresent)
                        {
                            GEN2CheckChargerConnectedState state = new GEN2CheckChargerConnectedState();
                            // SetState runs on this background task; the lock keeps it apart from
                            // ProcessMessage.
                            lock (stateLock)
                            {
                                SetState(state);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refresh the gen2 information
        /// </summary>
        public void Refresh_Gen2()
        {
            StateMessage message = new StateMessage();
            message.ConnectMessage = MessageType.RefreshDevice;
            message.DeviceName = Adapter.DeviceName;
            message.DeviceType = "GEN2";
            message.NumberOfPocket = 0;
            // The key check comes before the indexer, so a device with no cached data sends a null
            // DeviceData and does not throw.
            if (GEN2DeviceAvailableState.DeviceData.ContainsKey(Adapter.DeviceName) && GEN2DeviceAvailableState.DeviceData[Adapter.DeviceName].Count > 0)
            {
                message.DeviceData = GEN2DeviceAvailableState.DeviceData[Adapter.DeviceName][0];
            }
            else
            {
                message.DeviceData = null;
            }
            // RefreshDevice has no case branch in AddMessage, so this call changes nothing in
            // DeviceNode.
            AddMessage(message);
        }

        /// <summary>
        /// Stopping the current context
        /// </summary>
        public void Stop()
        {
            IsPickingThreadRunning = false;
            IsProcessThreadRunning = false;
            // Clearing these flags stops the loops at their next check; the charger task may still
            // finish one sleep of up to 100 ms before it exits.
            IsChargerConnectedThreadRunning = false;

            if (timeoutTimer != null)
            {
                // The handler is removed before Close, so an Elapsed event that is already running
                // can still finish, but no new one is raised.
                timeoutTimer.Elapsed -= new System.Timers.ElapsedEventHandler(timeoutTimer_Elapsed);
                timeoutTimer.Close();
            }

            if (Adapter != null)
            {
                Adapter.Close();
            }

            if (CurrentState != null)
            {
                // DoStop runs after the adapter is closed, so a state cannot talk to the device
                // while it stops.
                CurrentState.DoStop(this);
            }
        }

        /// <summary>
        /// Stopping the Picking thread
        /// </summary>
        public void StopPickingThread()
        {
            IsPickingThreadRunning = false;
        }

        /// <summary>
        /// Starting the Picking thread
        /// </summary>
        public void StartPickingThread()
        {
            IsPickingThreadRunning = true;
        }

    }

}
