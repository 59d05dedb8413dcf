/*
 * Handles the GEN2 charger attention sequence by pinging pocket channels one at a time, starting
 * at channel 1 and moving toward NumOfPocket. Each PING waits 150 on a timeout, and each channel
 * gets up to three timeouts before the scan moves on. On ACK, on the last channel, or when neither
 * the attention line nor CTS is asserted, control passes to GEN2DeviceAvailableState. A PING from
 * the device gets an ACK, a start-reprogram write and a device-info request, then the same
 * hand-over with device info flagged.
 */
using Pritatro.IMPRESReprogrammer.Loggerlib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// class for GEN2AttentionProcessState task
    /// </summary>
    internal class GEN2AttentionProcessState : IState
    {
        #region Private Fields

        /// <summary>
        /// Channel currently being pinged, starting at 1. It only ever increases within an
        /// instance, so a new scan needs a new instance.
        /// </summary>
        private byte DeviceInfoChannel = 1;
        /// <summary>
        /// Counts timeouts on the current channel. It is set back to 0 whenever the channel
        /// advances.
        /// </summary>
        private int RetryTimes;

        private DeviceInfo[] DeviceData;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether [is send att response message].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is send att response message]; otherwise, <c>false</c>.
        /// </value>
        public bool IsSendAttResponseMessage { get; set; }

        #endregion Public Properties

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GEN2AttentionProcessState"/> class.
        /// </summary>
        public GEN2AttentionProcessState()
        {
            // With the default false, DoEntry sends nothing, so a caller must set this before
            // entry to start the ping cycle.
            IsSendAttResponseMessage = false;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="GEN2AttentionProcessState"/> class.
        /// </summary>
        ~GEN2AttentionProcessState()
        {
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// perform action at state entry
        /// </summary>
        /// <param name="c"></param>
        public void DoEntry(Context c)
        {
            if (c == null)
                return;

            // Entering the state counts as charger activity, so the connected timeout restarts
            // here.
            c.ResetChargerConnectedTimeout();

            if (IsSendAttResponseMessage)
            {
                StateMessage state_message = new StateMessage();
                state_message.destination_channel = 1;
                state_message.WriteMessage = (int)(GEN2_MSG.MSG_PING);
                PritatroIMPRESLogger.log.Info("DoEntry GEN2AttentionProcessState Before Write Message-------->" + (GEN2_MSG)state_message.WriteMessage + " for device " + c.Adapter.DeviceName);
                c.Adapter.WriteMessage(state_message);
                // If no reply arrives, the MSG_CUSTOMIZED_TIMEOUT case below decides whether to
                // retry or advance.
                c.TimeoutStart(150);
            }
        }

        /// <summary>
        /// perform action at state exit
        /// </summary>
        /// <param name="c"></param>
        public void DoExit(Context c)
        {
            if (c == null)
                return;
            // Stops the 150 or default timeout started by this state before the next state takes
            // over.
            c.TimeoutStop();
        }

        /// <summary>
        /// perform action at the context destructor
        /// </summary>
        /// <param name="Context"></param>
        public void DoStop(Context Context)
        {
        }

        /// <summary>
        /// process all messages
        /// </summary>
        /// <param name="message"></param>
        /// <param name="Context"></param>
        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null)
                return;

            StateMessage state_message = message as StateMessage;
            if (state_message == null)
                return;

            // Channels are numbered from 1 up to this pocket count. The value bounds both the
            // advance and the hand-over checks.
            int num_of_pockets = (int)Context.DeviceNode.NumOfPocket;

            // The cast throws InvalidCastException if the context's adapter is not a GEN2Adapter.
            GEN2Adapter adapter = (GEN2Adapter)Context.Adapter;

            PritatroIMPRESLogger.log.Info(string.Format("ProcessMessage GEN2AttentionProcessState {0} for device {1}", (GEN2_MSG)state_message.DeviceMessage, adapter.DeviceName));

            switch ((GEN2_MSG)state_message.DeviceMessage)
            {
                case GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT:
                    Context.TimeoutStop();
                    RetryTimes++;
                    // Example with 2 pockets: three timeouts on channel 1 move the ping to channel
                    // 2 and reset the count. Three more timeouts on channel 2 hand over to the
                    // available state.
                    if (RetryTimes >= 3 && DeviceInfoChannel <= num_of_pockets)
                    {
                        if (DeviceInfoChannel < num_of_pockets)
                        {
                            DeviceInfoChannel++;
                            state_message.WriteMessage = (int)GEN2_MSG.MSG_PING;
                            state_message.destination_channel = DeviceInfoChannel;
                            Context.Adapter.WriteMessage(state_message);
                            RetryTimes = 0;
                            Context.TimeoutStart(150);
                        }
                        else if (DeviceInfoChannel == num_of_pockets)
                        {
                            GEN2DeviceAvailableState Gen2DevAvailState = new GEN2DeviceAvailableState();
                            Context.SetState(Gen2DevAvailState);
                        }
                    }
                    else if (RetryTimes < 3)
                    {
                        // A retry happens only while the charger still signals through the
                        // attention line or CTS. Otherwise the scan is abandoned.
                        if (adapter.get_charger_attention_line_status() || adapter.cts_asserted())
                        {
                            state_message.WriteMessage = (int)GEN2_MSG.MSG_PING;
                            state_message.destination_channel = DeviceInfoChannel;
                            Context.Adapter.WriteMessage(state_message);
                            Context.TimeoutStart(150);
                        }
                        else
                        {
                            GEN2DeviceAvailableState Gen2DevAvailState = new GEN2DeviceAvailableState();
                            Context.SetState(Gen2DevAvailState);
                        }
                    }
                break;

                // A NAK means the current channel declined. The scan moves to the next channel
                // without further retries.
                case GEN2_MSG.MSG_NAK:
                    Context.ResetChargerConnectedTimeout();
                    if (adapter.get_charger_attention_line_status() || adapter.cts_asserted())
                    {
                        // The timeout is stopped only on this path, because the else branch leaves
                        // the state and DoExit stops it there.
                        Context.TimeoutStop();
                        // RetryTimes is reset because the new channel starts with a fresh
                        // allowance of three timeouts.
                        if (DeviceInfoChannel < num_of_pockets)
                        {
                            DeviceInfoChannel++;
                            state_message.WriteMessage = (int)GEN2_MSG.MSG_PING;
                            state_message.destination_channel = DeviceInfoChannel;
                            Context.Adapter.WriteMessage(state_message);
                            RetryTimes = 0;
                            Context.TimeoutStart(150);
                        }
                        else if (DeviceInfoChannel == num_of_pockets)
                        {
                            GEN2DeviceAvailableState Gen2DevAvailState = new GEN2DeviceAvailableState();
                            Context.SetState(Gen2DevAvailState);
                        }
                    }
                    else
                    {
                        GEN2DeviceAvailableState Gen2DevAvailState = new GEN2DeviceAvailableState();
                        Context.SetState(Gen2DevAvailState);
                    }
                break;
                case GEN2_MSG.MSG_ACK:
                    // An ACK on any channel ends the scan at once, whatever channel was reached.
                    Context.ResetChargerConnectedTimeout();
                    GEN2DeviceAvailableState Gen2DevAvailStates = new GEN2DeviceAvailableState();
                    Context.SetState(Gen2DevAvailStates);
                break;

                case GEN2_MSG.MSG_PING:
                    // All three writes below reuse and overwrite the fields of one instance.
                    Context.ResetChargerConnectedTimeout();
                    // The ACK goes back on the channel that was being scanned.
                    state_message.WriteMessage = (int)GEN2_MSG.MSG_ACK;
                    state_message.destination_channel = DeviceInfoChannel;
                    Context.Adapter.WriteMessage(state_message);

                    // This write keeps the destination channel set for the ACK just above.
                    state_message.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReprogram;
                    Context.Adapter.WriteMessage(state_message);

                    // The device-info request always goes to channel 1, whichever channel
                    // answered.
                    state_message.destination_channel = 1;
                    state_message.WriteMessage = (int)GEN2_MSG.MSG_DEVICE_INFO;
                    Context.Adapter.WriteMessage(state_message);

                    // Unlike the pings, this uses TimeoutStart without a duration argument.
                    Context.TimeoutStart();
                    Context.ResetChargerConnectedTimeout();
                    GEN2DeviceAvailableState Gen2DevAvailStateWithInfo = new GEN2DeviceAvailableState();
                    // Tells the next state that a MSG_DEVICE_INFO request is already outstanding.
                    Gen2DevAvailStateWithInfo.IsSendDeviceInfoMessage = true;

                    Context.SetState(Gen2DevAvailStateWithInfo);
                break;
            }
        }
        #endregion Public Methods
    }
}
