/*
 * Implements the idle "device available" step of a device state machine, which reads identity and
 * version data from a DUC unit and then reports it as connected. DoEntry can send the first
 * device-info request. ProcessMessage then drives a request/reply loop over channels 0, 1 and 2,
 * and GetDeviceInformation fills the shared DeviceData with each reply. After the channel 2 reply,
 * or after three timeouts, a ConnectDevice message is queued on the context. The same handler
 * acknowledges battery events and hands off to the reprogramming state when a reprogram begins.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using System;
using System.Globalization;
using System.Text;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class DUCDeviceAvailableState : IState
    {
        /// <summary>
        /// Counts request timeouts; it is only ever incremented, so the threshold applies to the
        /// total across all channels.
        /// </summary>
        private int RetryTimes;

        /// <summary>
        /// Channel of the device-info request now outstanding; it starts at 0 and only grows, up to
        /// 2.
        /// </summary>
        private byte DeviceInfoChannel;

        /// <summary>
        /// Starts null and is allocated on the first reply; it collects one version and build time
        /// per channel.
        /// </summary>
        private DeviceInfo DeviceData;

        public bool IsSendDeviceInfoMessage
        {
            get;
            set;
        }

        public DUCDeviceAvailableState()
        {
            IsSendDeviceInfoMessage = false;
        }
        #region DESTRUCTOR
        ~DUCDeviceAvailableState()
        {
        }
        #endregion
        /// <summary>
        /// Entering the state alone sends nothing unless IsSendDeviceInfoMessage was set
        /// beforehand.
        /// </summary>
        public void DoEntry(Context c)
        {
            if (c == null)
            {
                return;
            }
            if (IsSendDeviceInfoMessage)
            {
                StateMessage stateMessage = new StateMessage();
                stateMessage.WriteMessage = (byte)DUC_MSG.MSG_DEVICE_INFO;
                PritatroIMPRESLogger.log.Info("DoEntry DUCDevAvailableState before write-------->" + (DUC_MSG)stateMessage.WriteMessage);
                c.Adapter.WriteMessage(stateMessage);
                // The timeout started here is what later arrives as MSG_CUSTOMIZED_TIMEOUT if the
                // device stays silent.
                c.TimeoutStart();
            }
        }

        public void DoExit(Context c)
        {
            if (c == null)
            {
                return;
            }
            // Stopping the timer on exit keeps a pending timeout from being raised after the state
            // has changed.
            c.TimeoutStop();
        }

        public void DoStop(Context Context)
        {
        }

        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null)
            {
                return;
            }
            StateMessage stateMessage = message as StateMessage;
            if (stateMessage == null)
            {
                return;
            }
            PritatroIMPRESLogger.log.Info("ProcessMessage DUCDevAvailableState-------->" + (DUC_MSG)stateMessage.DeviceMessage);
            switch ((DUC_MSG)stateMessage.DeviceMessage)
            {
                case
                DUC_MSG.MSG_CUSTOMIZED_TIMEOUT:
                    Context.TimeoutStop();
                    // On the third timeout (RetryTimes 1, 2, 3) the device is given up on; earlier
                    // timeouts resend the request for the same channel.
                    RetryTimes++;
                    if (RetryTimes >= 3)
                    {
                        // The placeholder has one-element arrays and a fixed fallback build time,
                        // matching the single pocket reported below.
                        DeviceInfo nullDeviceData = new DeviceInfo();
                        nullDeviceData.BuildTime = new DateTime[1];
                        nullDeviceData.VersionNum = new string[1];
                        nullDeviceData.VersionNum[0] = "Unknown Device Information";
                        nullDeviceData.BuildTime[0] = new DateTime(1970, 1, 1);

                        // The flag is checked later: if a real ID arrives, the connection
                        // announced under the old name is disconnected first.
                        Context.Adapter.hasUnknownId = true;
                        stateMessage.ConnectMessage = MessageType.ConnectDevice;
                        stateMessage.NumberOfPocket = 1;
                        stateMessage.DeviceName = Context.Adapter.DeviceName;
                        stateMessage.DeviceType = "DUC";
                        stateMessage.DeviceData = nullDeviceData;
                        Context.AddMessage(stateMessage);
                        break;
                    }

                    stateMessage.WriteMessage = (byte)DUC_MSG.MSG_DEVICE_INFO;
                    stateMessage.Channel = DeviceInfoChannel;
                    Context.Adapter.WriteMessage(stateMessage);
                    Context.TimeoutStart();
                    break;

                case DUC_MSG.MSG_DEVICE_INFO:
                    {
                        Context.TimeoutStop();
                        stateMessage.WriteMessage = (byte)DUC_MSG.MSG_ACK;
                        Context.Adapter.WriteMessage(stateMessage);
                        PritatroIMPRESLogger.log.Info("Device Channel: " + DeviceInfoChannel);
                        // A byte cannot be negative, so only the upper bound limits parsing here.
                        if (DeviceInfoChannel >= 0 && DeviceInfoChannel <= 2)
                        {
                            GetDeviceInformation(stateMessage, DeviceInfoChannel, ref DeviceData);

                            // ManufactureNumber is only filled from channel 0. After the rename
                            // the name contains "ID", so later channels skip this block.
                            if (!string.IsNullOrEmpty(DeviceData.ManufactureNumber) && !Context.Adapter.DeviceName.Contains("ID"))
                            {
                                if (Context.Adapter.hasUnknownId)
                                {
                                    StateMessage copyMsg = new StateMessage()
                                    {
                                        DeviceName = Context.Adapter.DeviceName,
                                        ConnectMessage = MessageType.DisconnectDevice,
                                        Priority = PriorityLevel.Normal
                                    };
                                    Context.AddMessage(copyMsg);
                                }
                                // Everything from the first '(' onward is dropped. For example,
                                // "Unit (COM4)" becomes "Unit " + " (ID: 42)", which keeps the
                                // trailing space and gives "Unit  (ID: 42)".
                                string[] devicename = Context.Adapter.DeviceName.Split('(');
                                Context.Adapter.DeviceName = devicename[0] + " (ID: " + DeviceData.ManufactureNumber + ")";
                                DeviceModel.Instance().SetPortIdPair(Context.Adapter.PortName, Context.Adapter.DeviceName);
                            }
                        }

                        // The channels are requested in order: a reply on 0 requests 1, a reply on
                        // 1 requests 2, and a reply on 2 completes detection.
                        if (DeviceInfoChannel >= 2)
                        {
                            stateMessage.ConnectMessage = MessageType.ConnectDevice;
                            stateMessage.DeviceData = DeviceData;
                            stateMessage.NumberOfPocket = 2;
                            stateMessage.DeviceName = Context.Adapter.DeviceName;
                            stateMessage.DeviceType = "DUC";
                            // The version event carries VersionNum[1], the channel 1 version, with
                            // the pocket count 2.
                            DetectedDeviceArgs detectedDeviceArgs = new DetectedDeviceArgs(Context.Adapter.DeviceName, Context.Adapter.DeviceType, Context.Adapter.PortName, DeviceData.VersionNum[1], 2);
                            EventSet.GetInstance().Fire(EventSet.DeviceVersionKey, null, detectedDeviceArgs);
                            Context.AddMessage(stateMessage);
                        }
                        else
                        {
                            // The incremented channel is written into the outgoing message so the
                            // next request targets it.
                            DeviceInfoChannel++;
                            stateMessage.WriteMessage = (byte)DUC_MSG.MSG_DEVICE_INFO;
                            stateMessage.Channel = DeviceInfoChannel;
                            Context.Adapter.WriteMessage(stateMessage);
                            Context.TimeoutStart();
                        }
                        break;
                    }
                // A battery insertion is only acknowledged; no message is queued to the context.
                case DUC_MSG.MSG_BATT_INSERTED:
                    stateMessage.WriteMessage = (byte)DUC_MSG.MSG_ACK;
                    Context.Adapter.WriteMessage(stateMessage);
                    break;
                case DUC_MSG.MSG_BATT_REMOVE:
                    stateMessage.WriteMessage = (byte)DUC_MSG.MSG_ACK;
                    Context.Adapter.WriteMessage(stateMessage);
                    // The reused message is queued as a battery disconnect, tagged with the
                    // adapter's current name.
                    stateMessage.ConnectMessage = MessageType.DisconnectBattery;
                    stateMessage.DeviceName = Context.Adapter.DeviceName;
                    Context.AddMessage(stateMessage);
                    break;
                case DUC_MSG.MSG_DEVICE_REPROGRAM_BEGIN:
                    {
                        // The new state is set first, and then the prepare message carrying the
                        // original Tag is sent through the context.
                        DUCDeviceReprogramingState nextState = new DUCDeviceReprogramingState();
                        Context.SetState(nextState);
                        StateMessage prepareReprogramMsg = new StateMessage();
                        prepareReprogramMsg.DeviceMessage = Convert.ToByte(DUC_MSG.MSG_DEVICE_REPROGRAM_PREPARE, CultureInfo.InstalledUICulture);
                        prepareReprogramMsg.Tag = stateMessage.Tag;
                        Context.SendMessage(prepareReprogramMsg);
                        break;
                    }
                // Acknowledgements from the device need no reply, so nothing is sent back.
                case DUC_MSG.MSG_ACK:
                case DUC_MSG.MSG_NAK:
                    break;
                default:
                    // Any other message code is acknowledged but otherwise ignored.
                    stateMessage.WriteMessage = (byte)DUC_MSG.MSG_ACK;
                    Context.Adapter.WriteMessage(stateMessage);
                    break;
            }
        }

        /// <summary>
        /// The data argument is passed by ref because a null DeviceInfo is replaced here by a
        /// freshly allocated one with three slots.
        /// </summary>
        private void GetDeviceInformation(StateMessage msg, byte addr, ref DeviceInfo data)
        {
            if (msg == null)
            {
                return;
            }
            if (data == null)
            {
                // Three slots cover channels 0 to 2; each addr writes only its own index.
                data = new DeviceInfo();
                data.VersionNum = new string[3];
                data.BuildTime = new DateTime[3];
            }
            // The version is the six ASCII bytes starting at receive offset 6.
            data.VersionNum[addr] = System.Text.Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(6, 6));
            PritatroIMPRESLogger.log.Info(string.Format(" Add {0} Version {1} Array Value {2}, {3}, {4}",
                addr, System.Text.Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(6, 6)),
                data.VersionNum[0], data.VersionNum[1], data.VersionNum[2]));

            // The date is 11 bytes at offset 13 and the time is 8 bytes at offset 25, and they are
            // parsed together below.
            string sDate = System.Text.Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(13, 11));
            string sTime = System.Text.Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(25, 8));
            if (addr == 0)
            {
                // The manufacture number is an Int64 read at offset 36, taken only from the
                // channel 0 reply.
                data.ManufactureNumber = msg.RecvBuffer.GetInt64(36, true).ToString();
            }
            DateTime dt;
            if (!DateTime.TryParse(sDate + " " + sTime, out dt))
            {
                // An unparseable date/time falls back to the same fixed date as the unknown-device
                // placeholder.
                dt = new DateTime(1970, 1, 1);
            }
            data.BuildTime[addr] = dt;
        }
    }
}
