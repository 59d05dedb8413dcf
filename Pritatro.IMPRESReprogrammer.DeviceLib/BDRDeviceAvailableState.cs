/*
 * Drives a BDR device while it is available. It asks the device for its information, retries on
 * timeout, and turns the replies into connect, disconnect and battery messages queued on the
 * Context. Each request goes out through Context.Adapter.WriteMessage with a timer armed by
 * Context.TimeoutStart. A reply or a timeout stops that timer, and DoExit stops it when the state
 * is left. The parsed version reaches listeners through EventSet and reaches the queue through
 * Context.AddMessage. A reprogram-begin message hands control to BDRDeviceReprogramingState
 * through Context.SetState.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;

using System;
using System.Text;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class BDRDeviceAvailableState : IState
    {
        /// <summary>
        /// Counts the MSG_CUSTOMIZED_TIMEOUT messages handled by this instance. The first two
        /// resend the request, and from the third on, placeholder information is reported instead.
        /// </summary>
        private int RetryTimes = 0;

        /// <summary>
        /// When true, DoEntry sends the device-info request at once. It starts false, so otherwise
        /// the request waits for MSG_CUSTOMIZED_START.
        /// </summary>
        public bool IsSendDeviceInfoMessage
        {
            get;
            set;
        }

        public BDRDeviceAvailableState()
        {
            this.IsSendDeviceInfoMessage = false;
        }

        ~BDRDeviceAvailableState()
        { }

        public void DoEntry(Context c)
        {
            if (c == null)
            {
                return;
            }            

            if (this.IsSendDeviceInfoMessage)
            {
                StateMessage sm = new StateMessage();
                sm.WriteMessage = (byte)BDR_MSG.MSG_DEVICE_INFO;

                PritatroIMPRESLogger.log.Info("DoEntry BDRDevAvailableState before write-------->" + (BDR_MSG)sm.WriteMessage);
                c.Adapter.WriteMessage(sm);
                c.TimeoutStart();
            }

        }

        public void DoExit(Context c)
        {
            if (c == null)
            {
                return;
            }
            // Stops the reply timer armed by DoEntry or ProcessMessage, so it is not left running
            // after the state changes.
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
            StateMessage state = message as StateMessage;
            if (state == null)
            {
                return;
            }
            

            PritatroIMPRESLogger.log.Info("ProcessMessage BDRDevAvailableState-------->" + (BDR_MSG)state.DeviceMessage);
            // Dispatches on the code the device sent. The same StateMessage object is reused both
            // for the reply write and for the messages queued on the Context.
            switch ((BDR_MSG)state.DeviceMessage)
            {
                case BDR_MSG.MSG_CUSTOMIZED_START:
                    {
                        state.WriteMessage = (byte)BDR_MSG.MSG_DEVICE_INFO;
                        Context.Adapter.WriteMessage(state);
                        Context.TimeoutStart();
                        break;
                    }
                case BDR_MSG.MSG_CUSTOMIZED_TIMEOUT:
                    {
                        Context.TimeoutStop();
                        RetryTimes++;

                        // Once the limit is reached, the timer is not rearmed. A placeholder
                        // device is queued with version text "Unknown Device Information" and a
                        // fallback build time.
                        if (RetryTimes >= 3)
                        {
                            DeviceInfo data = new DeviceInfo();
                            data.BuildTime = new DateTime[1];
                            data.VersionNum = new String[1];
                            data.VersionNum[0] = "Unknown Device Information";
                            data.BuildTime[0] = new DateTime(1970, 1, 1);

                            // The MSG_DEVICE_INFO case checks this flag to post a disconnect for
                            // the placeholder entry before the device is renamed.
                            Context.Adapter.hasUnknownId = true;

                            // for loading case
                            state.ConnectMessage = MessageType.ConnectDevice;
                            state.NumberOfPocket = 1;
                            state.DeviceName = Context.Adapter.DeviceName;
                            state.DeviceType = "BDR";
                            state.DeviceData = data;
                            Context.AddMessage(state);
                        }
                        else
                        {
                            state.WriteMessage = (byte)BDR_MSG.MSG_DEVICE_INFO;
                            Context.Adapter.WriteMessage(state);
                            Context.TimeoutStart();
                        }
                        break;
                    }
                case BDR_MSG.MSG_DEVICE_INFO:
                    {
                        // The reply has arrived, so the timer stops before parsing. data starts
                        // null, so GetDeviceInformation builds it.
                        Context.TimeoutStop();
                        bool IsBatteryIn = false;
                        DeviceInfo data = null;

                        GetDeviceInformation(state, ref IsBatteryIn, ref data);
                        // for loading case
                        DetectedDeviceArgs args = new DetectedDeviceArgs(Context.Adapter.DeviceName, Context.Adapter.DeviceType,
                                                                         Context.Adapter.PortName, data.VersionNum[0], 0);
                        EventSet.GetInstance().Fire(EventSet.DeviceVersionKey, null, args);

                        // Only a name without "ID" is renamed, so a device renamed earlier keeps
                        // its name on later replies.
                        if (!String.IsNullOrEmpty(data.ManufactureNumber) && !Context.Adapter.DeviceName.Contains("ID"))
                        {
                            if (Context.Adapter.hasUnknownId)
                            {
                                // This message is built before the rename, so the disconnect
                                // carries the name the placeholder entry was registered under.
                                StateMessage loggingMessage = new StateMessage();
                                loggingMessage.DeviceName = Context.Adapter.DeviceName;
                                loggingMessage.ConnectMessage = MessageType.DisconnectDevice;
                                loggingMessage.Priority = PriorityLevel.Normal;

                                Context.AddMessage(loggingMessage);
                            }

                            // Keeps the text before the first '(' and appends the id. For example,
                            // "Name(X)" with number 7 becomes "Name (ID: 7)". A name with no '('
                            // is kept whole.
                            String[] tempHold = Context.Adapter.DeviceName.Split('(');
                            Context.Adapter.DeviceName = tempHold[0] + " (ID: " + data.ManufactureNumber + ")";
                            // Records the new name against the port, so the port maps to the
                            // renamed device.
                            DeviceModel.Instance().SetPortIdPair(Context.Adapter.PortName, Context.Adapter.DeviceName);
                        }

                        state.ConnectMessage = MessageType.ConnectDevice;
                        state.NumberOfPocket = 1;
                        state.DeviceName = Context.Adapter.DeviceName;
                        state.DeviceType = "BDR";
                        state.DeviceData = data;
                        Context.AddMessage(state);
                        break;
                    }
                case BDR_MSG.MSG_BATT_INSERTED:
                    {
                        state.WriteMessage = (byte)BDR_MSG.MSG_ACK;
                        Context.Adapter.WriteMessage(state);
                        break;
                    }
                case BDR_MSG.MSG_BATT_REMOVED:
                    {
                        // Sends an acknowledgement, then queues a battery disconnect for pocket 1,
                        // the only pocket this state reports for the device.
                        state.WriteMessage = (byte)BDR_MSG.MSG_ACK;
                        Context.Adapter.WriteMessage(state);
                        state.ConnectMessage = MessageType.DisconnectBattery;
                        state.PocketNumber = 1;
                        state.DeviceName = Context.Adapter.DeviceName;
                        Context.AddMessage(state);
                        break;
                    }
                case BDR_MSG.MSG_DEVICE_REPROGRAM_BEGIN:
                    {
                        BDRDeviceReprogramingState Next = new BDRDeviceReprogramingState();
                        // The 'as' cast leaves updateEvent null when Tag is not a ProgramingEvent.
                        Next.bdrUpdater.updateEvent = state.Tag as ProgramingEvent;
                        Context.SetState(Next);
                        break;
                    }
                case BDR_MSG.MSG_ACK:
                    { break; }
                default:
                    {
                        // Any other code, including unknown ones, gets an MSG_ACK reply. MSG_ACK
                        // itself gets none.
                        state.WriteMessage = (byte)BDR_MSG.MSG_ACK;
                        Context.Adapter.WriteMessage(state);
                        break;
                    }
            }
        }
        /// <summary>
        /// Reads fields at offsets measured from the buffer's end. For Length 40, the version is
        /// bytes 1 to 15 (Length - 25 bytes), the date is 11 bytes from 17, the time is 8 bytes
        /// from 29, and the battery flag is byte 38.
        /// </summary>
        private void GetDeviceInformation(StateMessage msg, ref bool IsBatteryIn, ref DeviceInfo data)
        { 
            if (msg == null)
            {
                return;
            }
            // Creates the one-element arrays when the caller passes null. An object passed in must
            // already hold both arrays, since index 0 is written.
            if (data == null)
            {
                data = new DeviceInfo();
                data.BuildTime = new DateTime[1];
                data.VersionNum = new String[1];
            }

            int Length= msg.RecvBuffer.Length;
            data.VersionNum[0] = Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(1, Length - 25));
            String BuildDate = Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(Length - 23, 11));
            String BuildTime = Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(Length - 11, 8));
            DateTime time;
            // Joins date and time with a space and parses them with the current culture. Text that
            // cannot be parsed falls back to the Unix epoch.
            if (!DateTime.TryParse(BuildDate + " " + BuildTime, out time))
            {
                time = new DateTime(1970, 1, 1);
            }
            data.BuildTime[0] = time;

            // A zero byte means no battery, and any other value means a battery is present.
            if (msg.RecvBuffer.GetByte(Length - 2) == 0x00)
            {
                IsBatteryIn = false;
            }
            else
            {
                IsBatteryIn = true;
            }

        }
    }
}
