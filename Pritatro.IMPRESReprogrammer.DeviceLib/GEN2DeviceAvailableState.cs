/*
 * Handles the messages a GEN2 charger sends while no reprogramming is running: it detects the
 * charger, queries its pockets one channel at a time for device information, tracks battery
 * insertions and removals, and hands off to reprogramming or attention states. The Context feeds
 * StateMessage objects into ProcessMessage. Replies go out through Context.Adapter.WriteMessage,
 * the Context timeout is started before each ping and stopped when a reply or timeout arrives, and
 * connect and disconnect notices are queued with Context.AddMessage. Collected pocket information
 * is kept in the static DeviceData, keyed by the adapter's device name, so it outlives the fresh
 * state instances that are swapped in. The pocket walk moves DeviceInfoChannel from 1 up to
 * NumberOfPockets, on each MSG_DEVICE_INFO reply or after three timeouts on one channel, and after
 * the last pocket a ConnectDevice message carrying the whole list is posted.
 */
using System;
using System.Collections.Generic;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// State machine state for device not programming.
    /// </summary>
    internal class GEN2DeviceAvailableState : IState
    {
        /// <summary>
        /// Static map from adapter device name to one DeviceInfo per pocket, appended in channel
        /// order so that index i stands for channel i + 1 (battery handlers index it with
        /// source_channel - 1). The list is cleared when channel 1 reports again, and the key is
        /// removed by DoStop, by a first MSG_PING, and by a battery-remove resync. Because it is
        /// static, it is shared by every instance, including the new one created in the MSG_PING
        /// branch.
        /// </summary>
        public static Dictionary<string, List<DeviceInfo>> DeviceData = new Dictionary<string, List<DeviceInfo>>();
        /// <summary>
        /// Indexes of the pockets that held a battery when the charger was detected.
        /// </summary>
        public static List<int> InitialBatteryReadList = new List<int>();
        /// <summary>
        /// When true, timeouts while the charger is present drive the retry and advance logic of
        /// the pocket walk. When false (the constructor default) such timeouts are ignored. The
        /// MSG_PING branch sets it on the replacement instance.
        /// </summary>
        public bool IsSendDeviceInfoMessage {get;set; }
        /// <summary>
        /// Channel of the pocket currently being queried. It starts at 1 and is only incremented,
        /// either after a successful info reply or after three timeouts.
        /// </summary>
        private byte DeviceInfoChannel = 1;
        /// <summary>
        /// Pocket count used before the charger reports its own. The channel 1 info reply
        /// overwrites it, cast to byte.
        /// </summary>
        private byte NumberOfPockets = 31;
        /// <summary>
        /// Consecutive timeouts on the current channel. It is reset to 0 each time the walk
        /// advances to the next channel.
        /// </summary>
        private int RetryTimes = 0;
        public GEN2DeviceAvailableState()
        {
            IsSendDeviceInfoMessage = false; 
        }

        ~GEN2DeviceAvailableState()
        {

        }
        /// <summary>
        /// This method will be called from context  when  entry into gen2 Deviceavailable state.
        /// </summary>
        /// <param name="c">Common States Context object</param>
        public void DoEntry(Context c)
        {
            if (c == null)
            {
                return;
            }
        }

        /// <summary>
        /// This method will be called from context  when  exit from gen2 Deviceavailable state.
        /// </summary>
        /// <param name="c">Common States Context object</param>
        public void DoExit(Context c)
        {
            if (c == null)
            {
                return;
            }
            // Stops the timeout that this state's pings start, so it is not left running into the
            // next state.
            c.TimeoutStop();
        }

        /// <summary>
        /// This method will be called from context   to begin state stop message communication with device.
        /// </summary>
        /// <param name="Context">Common States Context object</param>
        public void DoStop(Context Context)
        {
            // Drops this device's stored pocket list so that a later detection starts from an
            // empty list instead of appending to stale entries.
            if (GEN2DeviceAvailableState.DeviceData.ContainsKey(Context.Adapter.DeviceName))
            {
                GEN2DeviceAvailableState.DeviceData.Remove(Context.Adapter.DeviceName);
            }
        }

        /// <summary>
        /// Reads the tier from the adapter's raw receive buffer, not from the message object. A
        /// tier is only chosen when byte 4 is 0x03, and then byte 38 maps 0x00, 0x01 and 0x02 to
        /// "GEN2", "GEN2V" and "GEN2E". Any other combination returns an empty string.
        /// </summary>
        private string GetDeviceTypeFromMessage(Context Context)
        {
            string DeviceType = string.Empty;
            GEN2Adapter adapter = (GEN2Adapter) Context.Adapter;
            byte bDeviceMessage = adapter.rxBuffer[4];
            if (bDeviceMessage == 0x03)
            {
                if (adapter.rxBuffer[38] == 0x00)
                {
                    DeviceType = "GEN2";
                }
                else if (adapter.rxBuffer[38] == 0x01)
                {
                    DeviceType = "GEN2V";
                }
                else if (adapter.rxBuffer[38] == 0x02)
                {
                    DeviceType = "GEN2E";
                }
            } 
            return DeviceType;
        }
        /// <summary>
        /// This method will be called from context after  receiving data from device.
        /// </summary>
        /// <param name="message">state message contains data to process.</param>
        /// <param name="Context">Common States Context object</param>
        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null)
            {
                return;
            }
            // The adapter and its buffer are read before msg is checked, so a non-StateMessage
            // still reaches the adapter cast before the method returns.
            StateMessage msg = message as StateMessage;
            string[] temp;
            GEN2Adapter adapter = (GEN2Adapter)Context.Adapter;
            byte bDeviceMessage = adapter.rxBuffer[4];
            if (msg == null)
            {
                return;
            }

            // A timeout that arrives while the charger is not marked present triggers a presence
            // check first. If it passes, IsChargerPresent becomes true before the switch below, so
            // the same timeout then enters the charger-present branch and, on an instance with
            // IsSendDeviceInfoMessage set, counts as a retry.
            if ((adapter.IsChargerPresent == false) && (msg.DeviceMessage == (byte)GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT))
            {
                PritatroIMPRESLogger.log.Info("Entry Tyer Block ProcessMessage GEN2DevAvailableState " + ((GEN2_MSG)msg.DeviceMessage) + " for device " + Context.Adapter.DeviceName);
                // Blocks the calling thread for two seconds before the receive buffer is sampled.
                System.Threading.Thread.Sleep(2000);

                // Unless byte 4 of the raw receive buffer holds 0xFE after the pause, the charger
                // is treated as present and channel 1 is pinged with a fresh timeout.
                if (adapter.rxBuffer[4] != 0xFE)
                {
                        adapter.IsChargerPresent = true;
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PING;
                        msg.destination_channel = 1;
                        Context.Adapter.WriteMessage(msg);
                        Context.TimeoutStart();
                        Context.ResetChargerConnectedTimeout();
                }
            }

            PritatroIMPRESLogger.log.Info(string.Format("ProcessMessage GEN2DevAvailableState {0} for device {1}", (GEN2_MSG)msg.DeviceMessage, adapter.DeviceName)); 
            // Message codes without a case here are logged above and otherwise ignored.
            switch ((GEN2_MSG)msg.DeviceMessage)
            {
                case GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT:
                    if (adapter.IsChargerPresent)
                    {
                        if (IsSendDeviceInfoMessage)
                        {
                            // The timer is stopped before deciding between retry and advance. Each
                            // path that sends a ping restarts it, and the path that finishes the
                            // walk leaves it stopped.
                            Context.TimeoutStop();
                            RetryTimes++;
                            // After the third consecutive timeout on a channel, that pocket is
                            // recorded as an unknown placeholder. For example, with 4 pockets and
                            // channel 2 timing out three times, a placeholder is appended,
                            // DeviceInfoChannel becomes 3 and channel 3 is pinged. If RetryTimes
                            // has reached 3 but the channel is past NumberOfPockets, neither
                            // branch runs and the timer stays stopped.
                            if (RetryTimes >= 3 && DeviceInfoChannel <= NumberOfPockets)
                            {                                
                                // The placeholder version text is the marker that the pocket scans
                                // below and the reprogram check test for.
                                DeviceInfo UnknownDevice = new DeviceInfo();
                                UnknownDevice.Gen2BuildVersion = "Unknown Device Information";
                                UnknownDevice.Gen2BuildTime = new DateTime(1970, 1, 1);
                                UnknownDevice.Gen2hasUnknownId = 1;
                                // When this is not the last pocket, the placeholder is stored, the
                                // walk moves on and the retry count restarts for the new channel.
                                if (DeviceInfoChannel < NumberOfPockets)
                                {
                                    DeviceInfoChannel++;
                                    msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PING;
                                    msg.destination_channel = DeviceInfoChannel;
                                    if (!DeviceData.ContainsKey(Context.Adapter.DeviceName))
                                    {
                                        DeviceData.Add(Context.Adapter.DeviceName, new List<DeviceInfo>());
                                    }
                                    DeviceData[Context.Adapter.DeviceName].Add(UnknownDevice);
                                    Context.Adapter.WriteMessage(msg);
                                    RetryTimes = 0;
                                    Context.TimeoutStart();
                                    Context.ResetChargerConnectedTimeout();
                                }
                                else if (DeviceInfoChannel == NumberOfPockets)
                                {
                                    msg.ConnectMessage = MessageType.ConnectDevice;
                                    msg.DeviceName = Context.Adapter.DeviceName;
                                    msg.DeviceType = GetDeviceTypeFromMessage(Context);
                                    msg.NumberOfPocket = NumberOfPockets;
                                    if (!DeviceData.ContainsKey(Context.Adapter.DeviceName))
                                    {
                                        DeviceData.Add(Context.Adapter.DeviceName, new List<DeviceInfo>());
                                    }
                                    DeviceData[Context.Adapter.DeviceName].Add(UnknownDevice);
                                    // Finds the first pocket that is not a placeholder. If every
                                    // pocket is unknown, it stays 0.
                                    int firstPocketIndex = 0;
                                    for (int i = 0; i < msg.NumberOfPocket; i++)
                                    {
                                        if (DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion != "Unknown Device Information")
                                        {
                                            firstPocketIndex = i;
                                            break;
                                        }
                                    }
                                    // If any known pocket's version differs from the first known
                                    // one, the first known entry's version text is replaced. For
                                    // example, versions A, unknown, B give firstPocketIndex 0, a
                                    // mismatch at i = 2, and entry 0 becomes "Charger
                                    // Reprogramming Incomplete". Both loops index up to
                                    // NumberOfPocket - 1, so the list must hold at least that many
                                    // entries.
                                    for (int i = firstPocketIndex; i < msg.NumberOfPocket; i++)
                                    {
                                        if (DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion != DeviceData[Context.Adapter.DeviceName][firstPocketIndex].Gen2BuildVersion &&
                                            DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion != "Unknown Device Information")
                                        {
                                            DeviceData[Context.Adapter.DeviceName][firstPocketIndex].Gen2BuildVersion = "Charger Reprogramming Incomplete";
                                            break;
                                        }
                                    }
                                    // The message receives the same list object that DeviceData
                                    // holds, not a copy.
                                    msg.Gen2DeviceData = DeviceData[Context.Adapter.DeviceName];
                                    Context.AddMessage(msg);
                                    // Appends the zero-based indexes of pockets that reported a
                                    // battery to the static list, which is not emptied in this
                                    // method.
                                    for (int i = 0; i < NumberOfPockets; i++)
                                    {
                                        if (DeviceData[Context.Adapter.DeviceName][i].BatteryPresent == 1)
                                        {
                                            InitialBatteryReadList.Add(i);
                                        }
                                    }
                                    // A PONG_NAK is written only when no pocket index has been
                                    // collected in the static list.
                                    if (InitialBatteryReadList.Count == 0)
                                    {
                                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PONG_NAK;
                                        Context.Adapter.WriteMessage(msg);
                                    }
                                }
                            }                            
                            else if (RetryTimes < 3)
                            {
                                msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PING;
                                msg.destination_channel = DeviceInfoChannel;
                                Context.Adapter.WriteMessage(msg);
                                Context.TimeoutStart();
                                Context.ResetChargerConnectedTimeout();
                            }
                        }
                        else
                        {
                            // do nothing wait for attention 
                        }
                    }
                    else
                    {
                        // With no charger present, a single "Connect Charger" placeholder is
                        // published as a one-pocket device.
                        adapter.IsChargerPresent = false;
                        DeviceInfo UnknownDevice = new DeviceInfo();
                        UnknownDevice.Gen2BuildVersion = "Connect Charger";
                        UnknownDevice.Gen2BuildTime = new DateTime(1970, 1, 1);
                        UnknownDevice.Gen2hasUnknownId = 1;
                        // A name that does not yet contain "ID" is rebuilt from the text before
                        // the first '(' plus the serial number. For example, "X (abc)" becomes "X
                        // (ID: " followed by the serial number and ")". If hasUnknownId is set, a
                        // DisconnectDevice for the old name is queued first.
                        if (!Context.Adapter.DeviceName.Contains("ID"))
                        {
                            if (Context.Adapter.hasUnknownId)
                            {
                                StateMessage Removemsg;

                                Removemsg = new StateMessage();
                                Removemsg.DeviceName = Context.Adapter.DeviceName;
                                Removemsg.ConnectMessage = MessageType.DisconnectDevice;
                                Removemsg.Priority = PriorityLevel.Normal;
                                Context.AddMessage(Removemsg);
                            }
                            temp = Context.Adapter.DeviceName.Split('(');
                            Context.Adapter.DeviceName = temp[0] + " (ID: " + ((GEN2Adapter)Context.Adapter).SerialNumber + ")";

                            // Records the new name against the port, because later lookups in
                            // DeviceData use the renamed key.
                            DeviceModel.Instance().SetPortIdPair(Context.Adapter.PortName, Context.Adapter.DeviceName); 
                        }
                        msg.ConnectMessage = MessageType.ConnectDevice;
                        msg.DeviceName = Context.Adapter.DeviceName;
                        msg.DeviceType = GetDeviceTypeFromMessage(Context);
                        msg.NumberOfPocket = 1;
                        // An existing entry is cleared so that the list holds only the
                        // placeholder.
                        if (!DeviceData.ContainsKey(Context.Adapter.DeviceName))
                        {
                            DeviceData.Add(Context.Adapter.DeviceName, new List<DeviceInfo>());
                        }
                        else
                        {
                            DeviceData[Context.Adapter.DeviceName].Clear();
                        }
                        DeviceData[Context.Adapter.DeviceName].Add(UnknownDevice);
                        msg.Gen2DeviceData = DeviceData[Context.Adapter.DeviceName];
                        Context.AddMessage(msg);
                    }
                    break;

                // The first PING after the charger was absent marks it present, discards the old
                // pocket list, acknowledges on the current channel and pings channel 1. This
                // instance stays in place, so its IsSendDeviceInfoMessage value is unchanged.
                case GEN2_MSG.MSG_PING:
                    Context.ResetChargerConnectedTimeout();
                    if (adapter.IsChargerPresent == false)
                    {
                        adapter.IsChargerPresent = true;
                        if (DeviceData.ContainsKey(Context.Adapter.DeviceName))
                        {
                            DeviceData.Remove(Context.Adapter.DeviceName);
                        }
                        msg.destination_channel = DeviceInfoChannel;
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_ACK;
                        Context.Adapter.WriteMessage(msg);
                        msg.destination_channel = 1;
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PING;
                        Context.Adapter.WriteMessage(msg);
                        Context.TimeoutStart();
                        Context.ResetChargerConnectedTimeout();
                    }
                    else
                    {
                        Context.TimeoutStop();
                        // One message is written three times, so each field set here carries into
                        // later writes. The PONG goes to the same channel as the ACK, and only the
                        // PING is redirected to channel 1.
                        Context.ResetChargerConnectedTimeout();
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_ACK;
                        msg.destination_channel = DeviceInfoChannel;
                        Context.Adapter.WriteMessage(msg);
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PONG;
                        Context.Adapter.WriteMessage(msg);
                        msg.destination_channel = 1;
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PING;
                        Context.Adapter.WriteMessage(msg);
                        Context.TimeoutStart();
                        Context.ResetChargerConnectedTimeout();
                        // The replacement instance has IsSendDeviceInfoMessage set so that later
                        // timeouts drive retries. It starts again at channel 1 with 31 pockets and
                        // no retries, while the static DeviceData carries over.
                        GEN2DeviceAvailableState DeviceAvailableState = new GEN2DeviceAvailableState();
                        DeviceAvailableState.IsSendDeviceInfoMessage = true;
                        Context.SetState(DeviceAvailableState);
                    }
                    break;

                case GEN2_MSG.MSG_DEVICE_INFO:
                    Context.ResetChargerConnectedTimeout();
                    Context.TimeoutStop();
                    // Byte 1 of the received buffer is the sending channel, and the ACK goes back
                    // to it. A reply from a channel lower than the one being queried, such as a
                    // late reply from channel 2 while channel 3 is pending, is acknowledged and
                    // then dropped.
                    byte source_channel = msg.RecvBuffer.GetByte(0x01);
                    msg.destination_channel = source_channel;
                    msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_ACK;
                    Context.Adapter.WriteMessage(msg);
                    if (source_channel < DeviceInfoChannel)
                    {
                        break;
                    }

                    DeviceInfo data = new DeviceInfo();
                    // Replies from the current or a higher channel are stored as the current
                    // channel's pocket.
                    GetDeviceInformation(msg, data);
                    // For names containing "SUC", the version event fires as soon as channel 1
                    // answers, using that pocket's version and pocket count. Other devices fire it
                    // only after the last pocket.
                    if (DeviceInfoChannel == 1)
                    {
                        if ((msg.DeviceName.Contains("SUC"))) 
                        {
                            msg.DeviceType = GetDeviceTypeFromMessage(Context);
                            DetectedDeviceArgs args = new DetectedDeviceArgs(Context.Adapter.DeviceName, Context.Adapter.DeviceType, Context.Adapter.PortName,
                                data.Gen2BuildVersion, (int)data.NumOfPocket, msg.DeviceType);
                            EventSet.GetInstance().Fire(EventSet.DeviceVersionKey, null, args);
                        }
                    }
                    // Only channel 1's reply sets the pocket count. Later replies reuse the stored
                    // value, so a count reported by another pocket is ignored.
                    if (DeviceInfoChannel == 1)
                    {
                        msg.NumberOfPocket = (int)data.NumOfPocket;
                        NumberOfPockets = (byte)msg.NumberOfPocket;
                    }
                    else
                    {
                        msg.NumberOfPocket = NumberOfPockets;
                    }
                    // The rename happens once, on channel 1, and only for names without "ID". It
                    // uses the same split-and-append rule as the no-charger branch.
                    if ((DeviceInfoChannel == 1) && !Context.Adapter.DeviceName.Contains("ID"))
                    {
                        if (Context.Adapter.hasUnknownId)
                        {
                            StateMessage Removemsg;
                            Removemsg = new StateMessage();
                            Removemsg.DeviceName = Context.Adapter.DeviceName;
                            Removemsg.ConnectMessage = MessageType.DisconnectDevice;
                            Removemsg.Priority = PriorityLevel.Normal;
                            Context.AddMessage(Removemsg);
                        }

                        temp = Context.Adapter.DeviceName.Split('(');
                        Context.Adapter.DeviceName = temp[0] + " (ID: " + ((GEN2Adapter)Context.Adapter).SerialNumber + ")";
                        DeviceModel.Instance().SetPortIdPair(Context.Adapter.PortName, Context.Adapter.DeviceName);
                    }
                    // A channel 1 reply clears the existing list so that index 0 is channel 1
                    // again.
                    if (!DeviceData.ContainsKey(Context.Adapter.DeviceName))
                    {
                        DeviceData.Add(Context.Adapter.DeviceName, new List<DeviceInfo>());
                    }
                    else if (DeviceInfoChannel == 1)
                    {
                        DeviceData[Context.Adapter.DeviceName].Clear();
                    }
                    DeviceData[Context.Adapter.DeviceName].Add(data);
                    // Publishing starts once the queried channel reaches the pocket count. With 2
                    // pockets, channel 1's reply takes the else branch and pings channel 2, and
                    // channel 2's reply arrives here.
                    if (DeviceInfoChannel >= msg.NumberOfPocket)
                    {
                        // Collects the zero-based indexes of pockets reporting a battery into the
                        // static list.
                        for (int i = 0; i < msg.NumberOfPocket; i++)
                        {
                            if (DeviceData[Context.Adapter.DeviceName][i].BatteryPresent == 1)
                            {
                                InitialBatteryReadList.Add(i);
                            }
                        }
                        // Finds the first non-placeholder pocket, or index 0 if all pockets are
                        // unknown.
                        int firstPocketIndex = 0;
                        for (int i = 0; i < msg.NumberOfPocket; i++)
                        {
                            if (DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion != "Unknown Device Information")
                            {
                                firstPocketIndex = i;
                                break;
                            }
                        }
                        msg.ConnectMessage = MessageType.ConnectDevice;
                        msg.DeviceName = Context.Adapter.DeviceName;
                        msg.DeviceType = GetDeviceTypeFromMessage(Context);
                        // If any pocket from the first known one on carries one of the three
                        // listed versions, the first known entry gets IsSerialPocketUpadteReq,
                        // which the reprogram path reads later. The loop breaks on a version
                        // mismatch only once that flag is set, so it keeps scanning for the listed
                        // versions after an earlier mismatch.
                        bool UpdateKPPocket = false;
                        for (int i = firstPocketIndex; i < msg.NumberOfPocket; i++)
                        {
                            if (DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion == MessageDefinition.GEN2_INFO_VERSION_V_01_00 ||
                               DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion == MessageDefinition.GEN2_INFO_VERSION_V_01_01 ||
                               DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion == MessageDefinition.GEN2_INFO_VERSION_V_01_02)
                            {
                                if (!UpdateKPPocket)
                                {
                                    UpdateKPPocket = true;
                                    DeviceData[Context.Adapter.DeviceName][firstPocketIndex].IsSerialPocketUpadteReq = UpdateKPPocket;
                                }
                            }
                            // After the first known entry is renamed to "Charger Reprogramming
                            // Incomplete", later known pockets compare against that text and write
                            // the same value again.
                            if (DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion != DeviceData[Context.Adapter.DeviceName][firstPocketIndex].Gen2BuildVersion &&
                               DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion != "Unknown Device Information")
                            {
                                DeviceData[Context.Adapter.DeviceName][firstPocketIndex].Gen2BuildVersion = "Charger Reprogramming Incomplete";
                                if (UpdateKPPocket)
                                    break;
                            }
                        }
                        // For non-SUC devices, the event reports the first known entry, whose
                        // version may already have been replaced by the mismatch text above.
                        if (!(msg.DeviceName.Contains("SUC")))
                        {
                            DeviceInfo deviceInfo = DeviceData[Context.Adapter.DeviceName][firstPocketIndex];

                            DetectedDeviceArgs detectedDeviceArgs = new DetectedDeviceArgs(Context.Adapter.DeviceName, Context.Adapter.DeviceType, Context.Adapter.PortName,
     deviceInfo.Gen2BuildVersion, (int)deviceInfo.NumOfPocket, GetDeviceTypeFromMessage(Context));
                            EventSet.GetInstance().Fire(EventSet.DeviceVersionKey, null, detectedDeviceArgs);
                        }
                        // The message carries the stored list itself before it is queued, and a
                        // PONG_NAK follows only when the static battery list is empty.
                        msg.Gen2DeviceData = DeviceData[Context.Adapter.DeviceName];
                        Context.AddMessage(msg);
                        if (InitialBatteryReadList.Count == 0)
                        {
                            msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PONG_NAK;
                            Context.Adapter.WriteMessage(msg);
                        }
                    }
                    else
                    {
                        // Moves to the next channel, resets the retry count and pings with a fresh
                        // timeout.
                        DeviceInfoChannel++;
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PING;
                        msg.destination_channel = DeviceInfoChannel;
                        Context.Adapter.WriteMessage(msg);
                        RetryTimes = 0;
                        Context.TimeoutStart();
                        Context.ResetChargerConnectedTimeout();
                    }
                    break;

                // Marks pocket source_channel - 1 as holding a battery only when the list is long
                // enough, then acknowledges on the sending channel.
                case GEN2_MSG.MSG_BATT_INSERTED:
                    Context.ResetChargerConnectedTimeout();
                    adapter.IsChargerPresent = true;
                    if ((DeviceData.ContainsKey(Context.Adapter.DeviceName)) && (DeviceData[Context.Adapter.DeviceName].Count > msg.source_channel - 1))
                        DeviceData[Context.Adapter.DeviceName][msg.source_channel - 1].BatteryPresent = 1;
                    msg.destination_channel = msg.source_channel;
                    msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_ACK;
                    Context.Adapter.WriteMessage(msg);
                    break;

                // The ACK goes back before the stored state is examined.
                case GEN2_MSG.MSG_BATT_REMOVE:
                    Context.ResetChargerConnectedTimeout();
                    adapter.IsChargerPresent = true;
                    msg.destination_channel = msg.source_channel;
                    msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_ACK;
                    Context.Adapter.WriteMessage(msg);

                    // A removal reported for a pocket already stored without a battery triggers a
                    // full rescan. The pocket list is dropped, a PONG is sent, and channel 1 is
                    // pinged with a new timeout.
                    if ((DeviceData.ContainsKey(Context.Adapter.DeviceName)) && (DeviceData[Context.Adapter.DeviceName].Count > (msg.source_channel - 1)) && (DeviceData[Context.Adapter.DeviceName][msg.source_channel - 1].BatteryPresent == 0))
                    {
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PONG;
                        Context.Adapter.WriteMessage(msg);
                        DeviceData.Remove(Context.Adapter.DeviceName);
                        msg.destination_channel = 1;
                        msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_PING;
                        Context.Adapter.WriteMessage(msg);
                        Context.TimeoutStart();
                        Context.ResetChargerConnectedTimeout();
                        break;
                    }

                    // A normal removal is queued as DisconnectBattery for that pocket, and the
                    // pocket's flag is cleared if the list covers it.
                    msg.ConnectMessage = MessageType.DisconnectBattery;
                    msg.DeviceName = Context.Adapter.DeviceName;
                    msg.PocketNumber = msg.source_channel;
                    Context.AddMessage(msg);
                    if ((DeviceData.ContainsKey(Context.Adapter.DeviceName)) && (DeviceData[Context.Adapter.DeviceName].Count > msg.source_channel - 1))
                    {
                        DeviceData[Context.Adapter.DeviceName][msg.source_channel - 1].BatteryPresent = 0;
                    }
                    // Waits 100 ms before sampling the attention line and CTS. If either is
                    // asserted, control moves to a new attention state that is set to answer.
                    System.Threading.Thread.Sleep(100);
                    if (adapter.get_charger_attention_line_status() || adapter.cts_asserted())
                    {
                        GEN2AttentionProcessState AttentionState = new GEN2AttentionProcessState();
                        AttentionState.IsSendAttResponseMessage = true;
                        Context.SetState(AttentionState);
                    }
                    break;

                // After acknowledging, the same 100 ms pause and attention check as for a battery
                // removal decide whether to enter the attention state.
                case GEN2_MSG.MSG_NO_OPERATION:
                    Context.ResetChargerConnectedTimeout();
                    adapter.IsChargerPresent = true;
                    msg.destination_channel = msg.source_channel;
                    msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_ACK;
                    Context.Adapter.WriteMessage(msg);
                    System.Threading.Thread.Sleep(100);
                    if (adapter.get_charger_attention_line_status() || adapter.cts_asserted())
                    {
                        GEN2AttentionProcessState AttentionState = new GEN2AttentionProcessState();
                        AttentionState.IsSendAttResponseMessage = true;
                        Context.SetState(AttentionState);
                    }
                    break;

                // Faults are only acknowledged on the sending channel.
                case GEN2_MSG.MSG_FAULT:
                    Context.ResetChargerConnectedTimeout();
                    msg.destination_channel = msg.source_channel;
                    msg.WriteMessage = MessageDefinition.GEN2_MSG_FW_ACK;
                    Context.Adapter.WriteMessage(msg);
                    break;

                // ACK and NAK only keep the charger-connected timeout from expiring.
                case GEN2_MSG.MSG_ACK:
                    Context.ResetChargerConnectedTimeout();
                    break;

                case GEN2_MSG.MSG_NAK:
                    Context.ResetChargerConnectedTimeout();
                    break;

                // Expects DeviceData to hold an entry under the current device name, since the
                // Dictionary indexer throws KeyNotFoundException otherwise.
                case GEN2_MSG.MSG_DEVICE_REPROGRAM_BEGIN:
                    if (adapter.IsChargerPresent)
                    {
                        bool UnknownPocketPresent = false;
                        bool batteryPresentInPocket = false;

                        // Every stored pocket is checked. The loop stops at the first pocket that
                        // is either unknown or holds a battery, so that pocket decides the error.
                        // For example, a battery in pocket 2 and an unknown pocket 4 gives
                        // "BatteryInPocketCannotReprogram".
                        for (int i = 0; (i < DeviceData[Context.Adapter.DeviceName].Count); i++)
                        {
                            // This checks is unknown Pocket is preset or Battery in present or not.
                            if (DeviceData[Context.Adapter.DeviceName][i].Gen2BuildVersion == "Unknown Device Information")
                            {
                                UnknownPocketPresent = true;
                                break;
                            }
                            else if (DeviceData[Context.Adapter.DeviceName][i].BatteryPresent == 1)
                            {
                                batteryPresentInPocket = true;
                                break;
                            }
                        }


                        // Each outcome is reported by casting msg.Tag to ProgramingEvent and
                        // answering through RemoteEventManager. The two refusals complete the
                        // request as failed.
                        if (UnknownPocketPresent)
                        {
                            PritatroIMPRESLogger.log.Info("ProcessMessage GEN2DevAvailableState pocket_error for device " + adapter.DeviceName);
                            RemoteEventManager.InstanceRemoteEventManager.Response((ProgramingEvent)msg.Tag, new DefaultAsyncRemoteResult()
                            {
                                State = AsyncRemoteState.Fail,
                                IsCompleted = true,
                                Message = "InvalidPocketNoUpgrade"
                            }
                            );
                        }
                        else if (batteryPresentInPocket)
                        {
                            PritatroIMPRESLogger.log.Info("ProcessMessage GEN2DevAvailableState battery_present for device " + adapter.DeviceName);
                            RemoteEventManager.InstanceRemoteEventManager.Response((ProgramingEvent)msg.Tag, new DefaultAsyncRemoteResult()
                            {
                                State = AsyncRemoteState.Fail,
                                IsCompleted = true,
                                Message = "BatteryInPocketCannotReprogram"
                            }
                            );
                        }
						else
						{
							// A "GEN2E" tier on the Context selects the entry reprogramming state.
							// Any other tier uses GEN2DeviceReprogramingState, which is told to
							// upgrade pockets serially when any stored entry carries the flag.
							if (Context.Gen2Tier == "GEN2E")
							{
								PritatroIMPRESLogger.log.Info("ProcessMessage GEN2DevAvailableState set state GEN2EntryDeviceReprogramingState for device " + adapter.DeviceName);
								GEN2EntryDeviceReprogramingState GEN2EntryDeviceReprogramingState = new GEN2EntryDeviceReprogramingState();
								Context.SetState(GEN2EntryDeviceReprogramingState);

							}
							else
							{
								PritatroIMPRESLogger.log.Info("ProcessMessage GEN2DevAvailableState set state GEN2DeviceReprogramingState for device " + adapter.DeviceName);
								var gen2Device = new GEN2DeviceReprogramingState();
								// The serial-pocket flag is on the first known pocket's entry.
								if (DeviceData[Context.Adapter.DeviceName].Exists(d => d.IsSerialPocketUpadteReq))
								{
									gen2Device.RequiredSerialUpgradeOfPockets();
								}
								Context.SetState(gen2Device);
							}

							// After the state switch, a REPROGRAM_PREPARE message that carries the
							// request's Tag is sent through Context.SendMessage.
							StateMessage domsg = new StateMessage();
							domsg.DeviceMessage = Convert.ToByte(GEN2_MSG.MSG_DEVICE_REPROGRAM_PREPARE, System.Globalization.CultureInfo.InstalledUICulture);
							domsg.Tag = msg.Tag;
							PritatroIMPRESLogger.log.Info(string.Format("ProcessMessage GEN2DevAvailableState {0} for {1}", (GEN2_MSG)domsg.DeviceMessage, adapter.DeviceName));
							Context.SendMessage(domsg);
						}
                    }
                    else
                    {
                        // Without a present charger, the request fails with "NoChargerPresent" and
                        // no state change takes place.
                        PritatroIMPRESLogger.log.Info("ProcessMessage GEN2DevAvailableState Charger not present exit reprogramming for device " + Context.Adapter.DeviceName);
                        RemoteEventManager.InstanceRemoteEventManager.Response((ProgramingEvent)msg.Tag, new DefaultAsyncRemoteResult()
                        {
                            State = AsyncRemoteState.Fail,
                            IsCompleted = true,
                            Message = "NoChargerPresent"
                        }
                        );
                    }
                    break;
            }
        }

        /// <summary>
        /// Fills data only when the received buffer holds at least 39 bytes. A shorter buffer
        /// leaves data with its default values.
        /// </summary>
        private void GetDeviceInformation(StateMessage msg, DeviceInfo data)
        {
            if (msg == null)
            {
                return;
            }
            if (msg.RecvBuffer.Length >= 39)
            {
                // Reads the pocket count at offset 6, the version from GetBytes(7, 7) with NUL
                // characters removed, the date and time text from GetBytes(14, 11) and
                // GetBytes(26, 8), and the battery flag at offset 35.
                data.NumOfPocket = msg.RecvBuffer.GetByte(0x06);
                data.Gen2BuildVersion = System.Text.Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(7, 7)).Replace("\0", String.Empty);
                var buildDateString = System.Text.Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(14, 11));
                var buildTimeString = System.Text.Encoding.ASCII.GetString(msg.RecvBuffer.GetBytes(26, 8));
                data.BatteryPresent = msg.RecvBuffer.GetByte(35);
                DateTime time;
                // The date and time text is joined with a space and parsed with DateTime.TryParse
                // under the current culture. Text that does not parse falls back to 1 January
                // 1970.
                if (!DateTime.TryParse(buildDateString + " " + buildTimeString, out time))
                {
                    time = new DateTime(1970, 1, 1);
                }
                data.Gen2BuildTime = time;
            }
        }
    }
}
