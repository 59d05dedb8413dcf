/*
 * Implements the state of a GEN2 charger state machine that checks whether a charger is answering.
 * DoEntry sends a ping and a device-info request when the adapter reports a charger; otherwise it
 * moves straight to GEN2DeviceAvailableState. ProcessMessage then handles the reply. Timeouts are
 * retried and eventually mark the charger absent. ACK, NAK, fault and ping replies hand over to
 * the available or attention state, and battery insert and remove events are answered in place.
 * Per-pocket battery data is shared with other states through the static
 * GEN2DeviceAvailableState.DeviceData, keyed by adapter device name, and through the adapter's
 * IsChargerPresent flag.
 */
using System;
using System.Collections.Generic;
using Pritatro.IMPRESReprogrammer.Loggerlib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    class GEN2CheckChargerConnectedState : IState
    {
        /// <summary>
        /// Channel that the device-info request, connect and status requests are addressed to in
        /// this state.
        /// </summary>
        private byte DeviceInfoChannel = 1;
        /// <summary>
        /// Counts customized timeouts seen by this instance; compared against 3 in the timeout
        /// case.
        /// </summary>
        private int RetryTimes;
        public GEN2CheckChargerConnectedState()
        {

        }
        ~GEN2CheckChargerConnectedState()
        {

        }
        /// <summary>
        /// Entry action that starts the probe. Only the charger-present branch arms a timeout, so
        /// only that path can later receive MSG_CUSTOMIZED_TIMEOUT from this state.
        /// </summary>
        public void DoEntry(Context Context)
        {
            if (Context == null)
            {
                return;
            }

            // The adapter is cast to GEN2Adapter, so this state assumes a GEN2 adapter; any other
            // adapter type throws InvalidCastException here.
            if (((GEN2Adapter)Context.Adapter).IsChargerPresent)
            {
                //then , ping device
                StateMessage msg = new StateMessage();
                msg.WriteMessage = (byte)GEN2_MSG.MSG_PING;
                PritatroIMPRESLogger.log.Info("DoEntry GEN2CheckChargerConnectedState Before Write Message-------->" + (GEN2_MSG)(msg.WriteMessage) + " for device " + Context.Adapter.DeviceName);
                Context.Adapter.WriteMessage(msg);
                // Short pause between the ping and the device-info request, both written through
                // the same StateMessage object.
                System.Threading.Thread.Sleep(10);

                //then , req device info
                msg.destination_channel = DeviceInfoChannel;
                msg.WriteMessage = (byte)GEN2_MSG.MSG_REQ_DEVICE_INFO;
                PritatroIMPRESLogger.log.Info("DoEntry GEN2CheckChargerConnectedState Before Write Message-------->" + (GEN2_MSG)(msg.WriteMessage) + " for device " + Context.Adapter.DeviceName);
                Context.Adapter.WriteMessage(msg);
                // A 500 ms timeout guards the device-info request; if nothing arrives,
                // ProcessMessage sees MSG_CUSTOMIZED_TIMEOUT and retries.
                Context.TimeoutStart(500.0);
            }
            else
            {
                var state = new GEN2DeviceAvailableState();
                Context.SetState(state);
            }

        }
        /// <summary>
        /// Stops any pending timeout so it cannot fire after the state has been left.
        /// </summary>
        public void DoExit(Context c)
        {
            if (c == null)
            {
                return;
            }
            c.TimeoutStop();
        }
        public void DoStop(Context Context)
        {

        }
        /// <summary>
        /// Dispatches on the incoming DeviceMessage code. Messages that are not StateMessage
        /// instances are ignored, and unlisted codes fall through to the default case with no
        /// effect.
        /// </summary>
        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null)
            {
                return;
            }

            StateMessage command = message as StateMessage;
            if (command == null)
            {
                return;
            }
            uint numberOfPackets = Context.DeviceNode.NumOfPocket.Value;

            var deviceAdapter = (GEN2Adapter)Context.Adapter;

            PritatroIMPRESLogger.log.Info(string.Format("ProcessMessage GEN2CheckChargerConnectedState {0} for device {1}", (GEN2_MSG)(command.DeviceMessage), deviceAdapter.DeviceName));
            switch ((GEN2_MSG)(command.DeviceMessage))
            {
                // Retry path. With RetryTimes starting at 0, the first and second timeouts bring
                // it to 1 and 2 and resend the request. The third brings it to 3 and gives up, so
                // the charger gets the original request plus two resends.
                case GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT:
                    {
                        Context.TimeoutStop();
                        RetryTimes++;
                        if (RetryTimes >= 3)
                        {

                            //tell bv device removed
                            for (int i = 0; i < Context.DeviceNode.NumOfPocket; i++)
                            {
                                if (GEN2DeviceAvailableState.DeviceData.ContainsKey(Context.Adapter.DeviceName))
                                {
                                    if (GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName].Count > i)
                                    {
                                        if (GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName][i].BatteryPresent == 1)
                                        {
                                            StateMessage msg1 = new StateMessage();
                                            msg1.ConnectMessage = MessageType.DisconnectBattery;
                                            msg1.DeviceName = Context.Adapter.DeviceName;
                                            msg1.PocketNumber = i + 1;
                                            GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName][i].BatteryPresent = 0;
                                            Context.AddMessage(msg1);
                                        }

                                    }
                                }
                            }

                            // Drops all pocket data for this device, then rebuilds it with a
                            // single entry so later states see one pocket with no battery.
                            if (GEN2DeviceAvailableState.DeviceData.ContainsKey(Context.Adapter.DeviceName))
                            {
                                GEN2DeviceAvailableState.DeviceData.Remove(Context.Adapter.DeviceName);
                            }
                            deviceAdapter.IsChargerPresent = false;
                            var DeviceInfo = new DeviceInfo();
                            // Marker values for the "no charger" entry: a build text of "Connect
                            // Charger", a build time of 1 January 1970, the unknown-id flag set,
                            // and one pocket.
                            DeviceInfo.Gen2BuildVersion = "Connect Charger";
                            DeviceInfo.Gen2BuildTime = new DateTime(1970, 1, 1);
                            DeviceInfo.Gen2hasUnknownId = 1;
                            DeviceInfo.BatteryPresent = 0;
                            DeviceInfo.NumOfPocket = 1;
                            // The device node is also reduced to one pocket, so the pocket count
                            // matches the single DeviceInfo entry just added.
                            Context.DeviceNode.NumOfPocket = 1;
                            if (!GEN2DeviceAvailableState.DeviceData.ContainsKey(Context.Adapter.DeviceName))
                            {
                                GEN2DeviceAvailableState.DeviceData.Add(Context.Adapter.DeviceName, new List<DeviceInfo>());
                            }
                            GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName].Add(DeviceInfo);
                            var state = new GEN2DeviceAvailableState();
                            Context.SetState(state);
                            return;
                        }
                        if (RetryTimes < 3)
                        {
                            // Below the limit, the same incoming message object is reused to
                            // resend the device-info request, and a fresh 500 ms timeout is armed.
                            command.WriteMessage = (byte)GEN2_MSG.MSG_REQ_DEVICE_INFO;
                            command.destination_channel = DeviceInfoChannel;
                            Context.Adapter.WriteMessage(command);
                            Context.TimeoutStart(500.0);

                        }
                        return;

                    }
                // On NAK the adapter is cleared, then after 100 ms the attention line and CTS are
                // sampled. If either is asserted, control goes to the attention state with a
                // response pending; otherwise it goes to the available state.
                case GEN2_MSG.MSG_NAK:
                    {
                        Context.TimeoutStop();
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONVP_V1_CLEAR;
                        Context.Adapter.WriteMessage(command);
                        System.Threading.Thread.Sleep(100);
                        if (deviceAdapter.get_charger_attention_line_status() || deviceAdapter.cts_asserted())
                        {
                            var state = new GEN2AttentionProcessState();
                            state.IsSendAttResponseMessage = true;
                            Context.SetState(state);
                            return;
                        }
                        var availableState = new GEN2DeviceAvailableState();
                        Context.SetState(availableState);
                        return;
                    }
                // ACK counts as a successful check: the timeout is stopped, a clear is written and
                // control passes to the available state.
                case GEN2_MSG.MSG_ACK:
                    {
                        Context.TimeoutStop();
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONVP_V1_CLEAR;
                        Context.Adapter.WriteMessage(command);
                        var state = new GEN2DeviceAvailableState();
                        Context.SetState(state);
                        return;
                    }
                case GEN2_MSG.MSG_PING:
                    {
                        // ObjInf, LastObjInf and command all reference the same StateMessage, so
                        // the connect, ping and status requests are written in sequence from one
                        // object whose fields change between writes.
                        var ObjInf = message as StateMessage;
                        var LastObjInf = message as StateMessage;
                        // On a ping from the charger, the charger-connected timeout is reset
                        // before and after sending connect, ping and a status request on channel
                        // 1. The next state is told to send a device-info message.
                        Context.ResetChargerConnectedTimeout();
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONNECT;
                        command.destination_channel = DeviceInfoChannel;
                        Context.Adapter.WriteMessage(command);
                        ObjInf.WriteMessage = (byte)GEN2_MSG.MSG_PING;
                        Context.Adapter.WriteMessage(ObjInf);
                        LastObjInf.destination_channel = 1;
                        LastObjInf.WriteMessage = (byte)GEN2_MSG.MSG_REQ_STATUS;
                        Context.Adapter.WriteMessage(LastObjInf);
                        Context.TimeoutStart();
                        Context.ResetChargerConnectedTimeout();
                        var state = new GEN2DeviceAvailableState();
                        state.IsSendDeviceInfoMessage = true;
                        Context.SetState(state);
                        return;
                    }

                // A battery insertion is acknowledged with a clear, then a connect is sent back to
                // the channel that reported it. The state does not change.
                case GEN2_MSG.MSG_BATT_INSERTED:
                    {
                        Context.TimeoutStop();
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONVP_V1_CLEAR;
                        Context.Adapter.WriteMessage(command);
                        command.destination_channel = command.source_channel;
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONNECT;
                        Context.Adapter.WriteMessage(command);
                        return;
                    }
                // A battery removal proves the charger is present, so IsChargerPresent is set and
                // a connect is sent back to the reporting channel.
                case GEN2_MSG.MSG_BATT_REMOVE:
                    {
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONVP_V1_CLEAR;
                        Context.Adapter.WriteMessage(command);

                        Context.ResetChargerConnectedTimeout();
                        deviceAdapter.IsChargerPresent = true;
                        command.destination_channel = command.source_channel;
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONNECT;
                        Context.Adapter.WriteMessage(command);
                        if (GEN2DeviceAvailableState.DeviceData.ContainsKey(Context.Adapter.DeviceName))
                        {
                            // source_channel is one-based while the DeviceData list is zero-based,
                            // so channel 2 maps to index 1, which exists only when Count > 1.
                            if (GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName].Count > (command.source_channel - 1))
                            {
                                // If the recorded pocket already shows no battery, the cached list
                                // is cleared and a fresh status request is sent on channel 1
                                // instead of reporting a disconnect. The method then returns
                                // before the DisconnectBattery message below.
                                if (GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName][command.source_channel - 1].BatteryPresent == 0)
                                {
                                    GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName].Clear();
                                    command.destination_channel = 1;
                                    command.WriteMessage = (byte)GEN2_MSG.MSG_REQ_STATUS;
                                    Context.Adapter.WriteMessage(command);
                                    Context.TimeoutStart();
                                    Context.ResetChargerConnectedTimeout();
                                    return;
                                }
                            }
                        }
                        // Otherwise the same message object is turned into a DisconnectBattery
                        // notice for the reporting pocket and queued on the context. The cached
                        // BatteryPresent flag is then cleared when that pocket exists.
                        command.ConnectMessage = MessageType.DisconnectBattery;
                        command.DeviceName = Context.Adapter.DeviceName;
                        command.PocketNumber = command.source_channel;
                        Context.AddMessage(command);
                        if (GEN2DeviceAvailableState.DeviceData.ContainsKey(Context.Adapter.DeviceName))
                        {
                            if (GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName].Count > (command.source_channel - 1))
                            {
                                GEN2DeviceAvailableState.DeviceData[Context.Adapter.DeviceName][command.source_channel - 1].BatteryPresent = 0;
                            }
                        }
                        // After a 100 ms pause the attention line and CTS are checked; only if one
                        // is asserted does the state move to attention processing. Otherwise it
                        // stays in this state.
                        System.Threading.Thread.Sleep(100);

                        if (deviceAdapter.get_charger_attention_line_status() || deviceAdapter.cts_asserted())
                        {
                            var state = new GEN2AttentionProcessState();
                            state.IsSendAttResponseMessage = true;
                            Context.SetState(state);
                            return;
                        }
                        return;
                    }
                // A fault report is acknowledged and answered with a connect to the reporting
                // channel. It then takes the same attention-or-available decision as the NAK case.
                case GEN2_MSG.MSG_FAULT:
                    {
                        Context.TimeoutStop();
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONVP_V1_CLEAR;
                        Context.Adapter.WriteMessage(command);
                        command.destination_channel = command.source_channel;
                        command.WriteMessage = (byte)GEN2_MSG.MSG_CONNECT;
                        Context.Adapter.WriteMessage(command);
                        System.Threading.Thread.Sleep(100);
                        if (deviceAdapter.get_charger_attention_line_status() || deviceAdapter.cts_asserted())
                        {
                            var state = new GEN2AttentionProcessState();
                            state.IsSendAttResponseMessage = true;
                            Context.SetState(state);
                            return;
                        }
                        var availableState = new GEN2DeviceAvailableState();
                        Context.SetState(availableState);
                        return;
                    }
                // Device info arriving here is deliberately left unhandled and does not stop the
                // timeout, so a pending timeout can still fire.
                case GEN2_MSG.MSG_DEVICE_INFO:
                    {
                        return;
                    }
                default:
                    {
                        break;
                    }
            }
        }
    }
}
