/*
 * Drives a CIU serial device once it is available. It optionally asks the device for its
 * information on entry and starts a timeout. It then handles each incoming device message in
 * ProcessMessage: it retries the information request on timeouts and reports an unknown device
 * after the third. When the information reply arrives, it parses it, announces the version, tags
 * the device name with its manufacture number and queues a ConnectDevice message. Battery, fault
 * and unrecognised messages are acknowledged. A reprogram request hands control to the
 * reprogramming state.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class CIUDeviceAvailableState : IState
    {
        public CIUDeviceAvailableState()
        {
            // Starts false, so DoEntry writes nothing unless a caller sets this before the state
            // is entered.
            IsSendDeviceInfoMessage = false;
        }

        ~CIUDeviceAvailableState()
        {
        }
        /// <summary>
        /// Counts timeouts across ProcessMessage calls; nothing in this class resets it, so the
        /// count lasts for the life of the instance.
        /// </summary>
        private int RetryTimes;
        public bool IsSendDeviceInfoMessage { get; set; }
        /// <summary>
        /// Performs the entry action for the class.
        /// </summary>
        /// <param name="c">Context Object</param>
        public void DoEntry(Context c)
        {
            if (c == null)
            {
                return;
            }
            // The timeout started here comes back through ProcessMessage as
            // MSG_CUSTOMIZED_TIMEOUT, where the retry logic lives.
            if (IsSendDeviceInfoMessage)
            {
                StateMessage msg = new StateMessage();
                msg.WriteMessage = (byte)CIU_MSG.MSG_DEVICE_INFO;
                PritatroIMPRESLogger.log.Info("DoEntry CIUDevAvailableState before write-------->" + (CIU_MSG)msg.WriteMessage);
                c.Adapter.WriteMessage(msg);
                c.TimeoutStart();
            }
        }

        /// <summary>
        /// Performs the exit action for the class.
        /// </summary>
        /// <param name="c">Context Object</param>
        public void DoExit(Context c)
        {
            if (c == null)
            {
                return;
            }
            // Stops the timer started on entry or on a retry so it does not keep running after
            // this state is left.
            c.TimeoutStop();
        }
        public void DoStop(Context Context)
        {
        }

        /// <summary>
        /// Takes the specified state message and the context to perform the required action.
        /// </summary>
        /// <param name="message">StateMessage specifying the various messages passed to the state</param>
        /// <param name="Context">Context Object</param>
        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null)
            {
                return;
            }
            StateMessage msg = message as StateMessage;
            if (msg == null)
            {
                return;
            }
            PritatroIMPRESLogger.log.Info("ProcessMessage CIUDevAvailableState-------->" + (CIU_MSG)msg.DeviceMessage);
            CIU_MSG cmd = (CIU_MSG)msg.DeviceMessage;
            switch (cmd)
            {
                case CIU_MSG.MSG_CUSTOMIZED_TIMEOUT:
                    Context.TimeoutStop();
                    // Trace: the first timeout gives RetryTimes 1 and the second gives 2, so both
                    // resend the request. The third gives 3 and falls to the unknown-device
                    // branch, so the device gets two resends after the initial request.
                    RetryTimes++;
                    if (RetryTimes < 3)//3 times
                    {
                        msg.WriteMessage = (byte)CIU_MSG.MSG_DEVICE_INFO;
                        Context.Adapter.WriteMessage(msg);
                        Context.TimeoutStart();
                    }
                    else
                    {
                        // Builds placeholder one-element info with a fixed epoch build time, so
                        // consumers can index [0] exactly as with real device info.
                        DeviceInfo data = new DeviceInfo();
                        data.BuildTime = new DateTime[1];
                        data.VersionNum = new string[1];
                        data.VersionNum[0] = "Unknown Device Information";
                        data.BuildTime[0] = new DateTime(1970, 1, 1);
                        // Marks that a placeholder connection was reported, so a later real
                        // MSG_DEVICE_INFO first disconnects that entry before renaming.
                        Context.Adapter.hasUnknownId = true;
                        msg.ConnectMessage = MessageType.ConnectDevice;
                        msg.NumberOfPocket = 1;
                        msg.DeviceName = Context.Adapter.DeviceName;
                        msg.DeviceType = "CIU";
                        msg.DeviceData = data;
                        Context.AddMessage(msg);
                    }
                    break;
                case CIU_MSG.MSG_DEVICE_INFO:
                    {
                        // The reply ends the wait, so the timer is stopped before the ACK is
                        // written and the buffer is parsed.
                        Context.TimeoutStop();
                        msg.WriteMessage = (byte)CIU_MSG.MSG_ACK;
                        Context.Adapter.WriteMessage(msg);
                        // Passed as null so GetDeviceInformation allocates the one-element
                        // VersionNum and BuildTime arrays.
                        DeviceInfo data = null;
                        GetDeviceInformation(msg, ref data);
                        DetectedDeviceArgs e = new DetectedDeviceArgs(Context.Adapter.DeviceName, Context.Adapter.DeviceType,
                                            Context.Adapter.PortName,
                                            data.VersionNum[0],
                                            (int)data.NumOfPocket.Value);
                        EventSet.GetInstance().Fire(EventSet.DeviceVersionKey, null, e);

                        // Renames only when a manufacture number was parsed and the name does not
                        // already contain "ID", so a device is not tagged twice.
                        if (!string.IsNullOrEmpty(data.ManufactureNumber) && (!(Context.Adapter.DeviceName.Contains("ID"))))
                        {
                            // Queues a disconnect under the old name so the placeholder connection
                            // reported after the timeouts is removed before the device reappears
                            // under its new name.
                            if (Context.Adapter.hasUnknownId)//ID name
                            {
                                StateMessage stateMsg = new StateMessage();
                                stateMsg.DeviceName = Context.Adapter.DeviceName;
                                stateMsg.ConnectMessage = MessageType.DisconnectDevice;
                                stateMsg.Priority = PriorityLevel.Normal;
                                Context.AddMessage(stateMsg);
                            }

                            // Keeps the text before the first '('. For example, "CIU (COM3)" with
                            // number 123 becomes "CIU " + " (ID: 123)", that is "CIU  (ID: 123)".
                            string[] s = Context.Adapter.DeviceName.Split(new char[] { '(' });
                            Context.Adapter.DeviceName = s[0] + " (ID: " + data.ManufactureNumber + ")";
                            // Records the new name against the port so the renamed device can be
                            // looked up by port.
                            DeviceModel.Instance().SetPortIdPair(Context.Adapter.PortName, Context.Adapter.DeviceName);
                        }
                        msg.ConnectMessage = MessageType.ConnectDevice;
                        // Byte 5 of the reply is the pocket count, the same byte
                        // GetDeviceInformation stores in NumOfPocket.
                        msg.NumberOfPocket = msg.RecvBuffer.GetByte(5);
                        msg.DeviceName = Context.Adapter.DeviceName;
                        msg.DeviceType = "CIU";
                        msg.DeviceData = data;
                        Context.AddMessage(msg);
                        break;
                    }
                case CIU_MSG.MSG_BATT_INSERTED:
                    msg.WriteMessage = (byte)CIU_MSG.MSG_ACK;
                    Context.Adapter.WriteMessage(msg);
                    break;
                case CIU_MSG.MSG_BATT_REMOVE:
                    msg.WriteMessage = (byte)CIU_MSG.MSG_ACK;
                    Context.Adapter.WriteMessage(msg);
                    msg.ConnectMessage = MessageType.DisconnectBattery;
                    // For a battery removal, the channel in the received message identifies which
                    // pocket emptied.
                    msg.PocketNumber = msg.Channel;
                    msg.DeviceName = Context.Adapter.DeviceName;
                    Context.AddMessage(msg);
                    break;
                case CIU_MSG.MSG_FAULT:
                    msg.WriteMessage = (byte)CIU_MSG.MSG_ACK;
                    Context.Adapter.WriteMessage(msg);
                    break;
                case CIU_MSG.MSG_DEVICE_REPROGRAM_BEGIN:
                     {
                         // The state is switched before the prepare message is sent, so the
                         // reprogramming state is current when that message is processed.
                         CIUDeviceReprogramingState state = new CIUDeviceReprogramingState();
                         Context.SetState(state);
                         StateMessage reProgramPrepare = new StateMessage();
                         reProgramPrepare.DeviceMessage = Convert.ToByte(CIU_MSG.MSG_DEVICE_REPROGRAM_PREPARE, CultureInfo.InstalledUICulture);
                         // Carries the original Tag over so the prepare step keeps the context
                         // attached to the begin request.
                         reProgramPrepare.Tag = msg.Tag;
                         Context.SendMessage(reProgramPrepare);
                         break;
                     }
                // Acknowledgements from the device get no reply.
                case CIU_MSG.MSG_ACK:
                    break;
                case CIU_MSG.MSG_NAK:
                    break;

                // Any other message is acknowledged and otherwise ignored.
                default:
                    {
                        msg.WriteMessage = (byte)CIU_MSG.MSG_ACK;
                        Context.Adapter.WriteMessage(msg);
                        break;
                    }
            }
        }

        /// <summary>
        ///Gets the breakdown of the buffer passed to it as a Device-Information Message
        /// </summary>
        /// <param name="msg">state message containing the device info which is sent by the device</param>
        /// <param name="data">device information to fill; created when null</param>
        private void GetDeviceInformation(StateMessage msg, ref DeviceInfo data)
        {
            if (msg == null)
            {
                return;
            }
            // Allocates only when the caller passes null; a supplied object must already have at
            // least one element in VersionNum and BuildTime.
            if (data == null)
            {
                data = new DeviceInfo();
                data.VersionNum = new string[1];
                data.BuildTime = new DateTime[1];
            }
            // Reply layout by byte offset: 5 is the pocket count, 6 to 11 the ASCII version, 13 to
            // 23 the date text, 25 to 32 the time text, and 36 starts the 64-bit manufacture
            // number.
            data.VersionNum[0] = Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(6, 6));
            data.NumOfPocket = (uint)(msg.RecvBuffer.GetByte(5));
            string sDate = Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(13, 11));
            string sTime = Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(25, 8));
            data.ManufactureNumber = msg.RecvBuffer.GetInt64(36, true).ToString();
            // Date and time are joined with a space and parsed with the current culture; on
            // failure the build time falls back to the same epoch value used for unknown devices.
            if (!DateTime.TryParse(sDate + " " + sTime, out data.BuildTime[0]))
            {
                data.BuildTime[0] = new DateTime(1970, 1, 1);
            }
        }
    }
}
