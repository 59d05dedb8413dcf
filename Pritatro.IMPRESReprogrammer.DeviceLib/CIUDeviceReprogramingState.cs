/*
 * Drives a CIU firmware update as a state machine that is advanced only by the messages passed to
 * ProcessMessage. A CiuUpdater holds the phase (Idle, Start, InUSBPrograming, WaitComplete, End),
 * the image, the block position and the last reported progress. The adapter sends the prepare
 * request, acknowledgements and image blocks, and each outcome is reported to the caller's
 * ProgramingEvent through the shared RemoteEventManager. Every phase stops the context timer and
 * re-arms it, so a MSG_CUSTOMIZED_TIMEOUT drives the retries and progress polling. The End phase
 * hands control back to a new CIUDeviceAvailableState.
 */
#region Using Directives
using System;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
#endregion

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Held by a Context as its current IState; the Context supplies the adapter and the single
    /// timer that every phase restarts.
    /// </summary>
    internal class CIUDeviceReprogramingState : IState
    {
        /// <summary>
        /// Starts in Idle and keeps the update's phase, block position, progress and caller event
        /// across calls, so one instance carries one update from prepare to end.
        /// </summary>
        CiuUpdater ciuUpdater = new CiuUpdater(CiuUpdateState.Idle);
        /// <summary>
        /// Every progress, failure and completion result goes through this shared manager to
        /// ciuUpdater.updateEvent.
        /// </summary>
        RemoteEventManager EventMngr = RemoteEventManager.InstanceRemoteEventManager;
        /// <summary>
        /// Set once when the last block has been sent, and used by WaitComplete to estimate
        /// progress from the elapsed time.
        /// </summary>
        DateTime flashBeginTime;
        /// <summary>
        /// Counts resends after a timeout. It is reset to 0 on prepare and after each block that is
        /// sent, so a peer that stays silent gets at most two resends before the update fails.
        /// </summary>
        int RetryTimes;
        #region IState Members
        /// <summary>
        /// Does nothing, so no timer runs until a MSG_DEVICE_REPROGRAM_PREPARE arrives in Idle.
        /// </summary>
        public void DoEntry(Context Context)
        {
        }

        public void DoExit(Context Context)
        {
            if (Context == null)
            {
                return;
            }
            // Stops any pending wait so that no timeout from this state reaches the next one.
            Context.TimeoutStop();
        }

        /// <summary>
        /// Fails the caller's update with DeviceIsNotFound. It does nothing if no prepare message
        /// ever set an update event.
        /// </summary>
        public void DoStop(Context Context)
        {
            if (ciuUpdater.updateEvent == null)
            {
                return;
            }
            DefaultAsyncRemoteResult remoteResult = new DefaultAsyncRemoteResult();
            remoteResult.IsCompleted = true;
            // Clears the shared progress before it is reported, so the failure always shows 0.
            ciuUpdater.Progress = 0;
            remoteResult.ProgressRatio = ciuUpdater.Progress;
            remoteResult.Message = "DeviceIsNotFound";
            remoteResult.State = AsyncRemoteState.Fail;
            EventMngr.Response(ciuUpdater.updateEvent, remoteResult);
        }

        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null)
            {
                return;
            }
            StateMessage stateMsg = message as StateMessage;
            if (stateMsg == null)
            {
                return;
            }
            // A second update request while this one runs is refused with a Busy failure on the
            // requester's own event. The current phase is left as it is, but its stored progress
            // is set to 0.
            if (stateMsg.DeviceMessage == (int)CIU_MSG.MSG_DEVICE_AVAILABLE)
            {
                ProgramingEvent updateEvent = stateMsg.Tag as ProgramingEvent;
                if (updateEvent != null)
                {
                    DefaultAsyncRemoteResult remoteResult = new DefaultAsyncRemoteResult();
                    remoteResult.IsCompleted = true;
                    ciuUpdater.Progress = 0;
                    remoteResult.ProgressRatio = ciuUpdater.Progress;
                    remoteResult.Message = "Busy";
                    remoteResult.State = AsyncRemoteState.Fail;
                    EventMngr.Response(updateEvent, remoteResult);
                }
                return;
            }
            // All other messages, timeouts included, go to the phase handler.
            ProcessDeviceReprogram(message, Context);
        }

        /// <summary>
        /// Values of the fault code carried at index 4 of a six-byte MSG_DEVICE_FAIL frame, which
        /// AnalysisFaultMsg turns into a message string.
        /// </summary>
        private enum FAULT_IDENTIFER
        {
            CIUInternalError = 0,
            PocketNotAvailable = 1,
            InvalidMessageSize = 2,
            InvalidFieldValue = 3,
            TimeoutReached = 4,
            MessageLengthError = 5,
            CRCError = 6,
            BatteryInPocketCannotReprogram = 7,
            MessageOutofSequence = 8,
            ReprogrammingError = 9,
            InvalidMessageReceived = 10

        }

        private void ProcessDeviceReprogram(object message, Context Context)
        {
            StateMessage stateMsg = message as StateMessage;
            // stateMsg is not null here because ProcessMessage returns early when the cast fails.
            CIU_MSG stateMessageReceived = (CIU_MSG)stateMsg.DeviceMessage;
            // This cast throws InvalidCastException if the context's adapter is not a CIUAdapter.
            CIUAdapter adapter = (CIUAdapter)Context.Adapter;
            PritatroIMPRESLogger.log.Info(string.Format("ProcessDeviceReprogram CIUDeviceReprogrammingState DeviceMessage : {0} ,ciuUpdater.State : {1}",
                (CIU_MSG)stateMsg.DeviceMessage, ciuUpdater.State));
            CiuUpdateState state = ciuUpdater.State;
            switch (state)
            {
                case CiuUpdateState.Idle:
                    {
                        // Each phase stops the timer first, and each branch that expects a later
                        // message starts it again.
                        Context.TimeoutStop();
                        // Keeps the caller's event from the message Tag, reports Begin with
                        // progress 0 and IsCompleted false, then sends the start request and arms
                        // a 150 wait.
                        if (stateMessageReceived == CIU_MSG.MSG_DEVICE_REPROGRAM_PREPARE)
                        {
                            ciuUpdater.updateEvent = stateMsg.Tag as ProgramingEvent;
                            var remoteResultUpdatingBegan = new DefaultAsyncRemoteResult();
                            remoteResultUpdatingBegan.IsCompleted = false;
                            ciuUpdater.Progress = 0;
                            remoteResultUpdatingBegan.ProgressRatio = ciuUpdater.Progress;
                            remoteResultUpdatingBegan.Message = "Begin";
                            EventMngr.Response<RemoteEventBase>(ciuUpdater.updateEvent, remoteResultUpdatingBegan);
                            adapter.SendReprogramStartMsg();
                            RetryTimes = 0;
                            Context.TimeoutStart(150);
                        }
                        // The device accepted the start request. The ACK is echoed back and the
                        // phase moves to Start, where MSG_REPROG_READY is awaited.
                        if (stateMessageReceived == CIU_MSG.MSG_ACK)
                        {
                            adapter.SendACKMsg(0, stateMessageReceived);
                            ciuUpdater.State = CiuUpdateState.Start;
                            Context.TimeoutStart(150);
                        }
                        if (stateMessageReceived == CIU_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            // RetryTimes goes 0 to 1 to 2 with a resend each time, so the start
                            // request is sent at most three times before the third timeout fails
                            // the update.
                            if (RetryTimes < 2)
                            {
                                adapter.SendReprogramStartMsg();
                                RetryTimes++;
                                Context.TimeoutStart(150);
                            }
                            else
                            {
                                DefaultAsyncRemoteResult remoteResult = new DefaultAsyncRemoteResult();
                                remoteResult.IsCompleted = true;
                                ciuUpdater.Progress = 0;
                                remoteResult.ProgressRatio = ciuUpdater.Progress;
                                remoteResult.Message = "FailedToWriteDataToDevice";
                                remoteResult.State = AsyncRemoteState.Fail;
                                EventMngr.Response(ciuUpdater.updateEvent, remoteResult);
                                // The wait is re-armed so that the next message, usually the
                                // timeout, reaches the End phase and returns to the available
                                // state.
                                Context.TimeoutStart(150);
                                ciuUpdater.State = CiuUpdateState.End;
                            }
                        }
                        if (stateMessageReceived == CIU_MSG.MSG_DEVICE_FAIL)
                        {
                            var remoteResult = new DefaultAsyncRemoteResult();
                            remoteResult.IsCompleted = true;
                            ciuUpdater.Progress = 0;
                            remoteResult.ProgressRatio = ciuUpdater.Progress;
                            // The fault text comes from the received frame. If the frame is not
                            // six bytes long, or the code is unknown, the Message is null.
                            remoteResult.Message = AnalysisFaultMsg(stateMsg.RecvBuffer.GetBytes());
                            remoteResult.State = AsyncRemoteState.Fail;
                            EventMngr.Response(ciuUpdater.updateEvent, remoteResult);

                            Context.TimeoutStart(150);
                            ciuUpdater.State = CiuUpdateState.End;
                        }
                        break;
                    }
                case CiuUpdateState.Start:
                    {
                        Context.TimeoutStop();
                        // A timeout reports a plain Failed, while a device fault reports the
                        // decoded fault text. Both end in the End phase.
                        if (stateMessageReceived == CIU_MSG.MSG_CUSTOMIZED_TIMEOUT ||
                            stateMessageReceived == CIU_MSG.MSG_DEVICE_FAIL)
                        {
                            var remoteResult = new DefaultAsyncRemoteResult();
                            remoteResult.IsCompleted = true;
                            ciuUpdater.Progress = 0;
                            remoteResult.ProgressRatio = ciuUpdater.Progress;
                            remoteResult.State = AsyncRemoteState.Fail;
                            if (stateMessageReceived == CIU_MSG.MSG_CUSTOMIZED_TIMEOUT)
                            {
                                remoteResult.Message = "Failed";
                            }
                            else
                            {
                                remoteResult.Message = AnalysisFaultMsg(stateMsg.RecvBuffer.GetBytes());
                            }
                            EventMngr.Response(ciuUpdater.updateEvent, remoteResult);

                            ciuUpdater.State = CiuUpdateState.End;
                            Context.TimeoutStart(150);
                            return;
                        }

                        if (stateMessageReceived == CIU_MSG.MSG_REPROG_READY)
                        {
                            //发送应答
                            adapter.SendACKMsg(0, stateMessageReceived);

                            //固件更新开始
                            ciuUpdater.SetImage(ciuUpdater.updateEvent.usbImage);

                            ciuUpdater.TrunkNo = 0;

                            //标志为块未更新
                            ciuUpdater.isFlashing = false;

                            //升级状态改为进入用户设备更新状态
                            ciuUpdater.State = CiuUpdateState.InUSBPrograming;

                            // isFlashing is false here, so the first timeout in InUSBPrograming
                            // sends the first block instead of resending.
                            Context.TimeoutStart(150);
                        }
                        else
                        {
                            // Any other message keeps the wait for READY going.
                            Context.TimeoutStart(150);
                        }
                        break;
                    }
                case CiuUpdateState.InUSBPrograming:
                    {
                        Context.TimeoutStop();

                        // The transfer runs while the next block address is below 16383. Once it
                        // reaches 16383 or more, the next message of any kind goes to the
                        // completion branch.
                        if (ciuUpdater.NextBlkAddress < 16383)
                        {
                            //启动指令发送成功，或者收到后续指令发送的应答
                            if ((!ciuUpdater.isFlashing && stateMessageReceived == CIU_MSG.MSG_CUSTOMIZED_TIMEOUT)
                                || stateMessageReceived == CIU_MSG.MSG_ACK)
                            {
                                // Marking the transfer as started makes later timeouts count as
                                // lost replies that are resent, not as the trigger for the first
                                // block.
                                ciuUpdater.isFlashing = true;
                                //计算进度
                                int progress = ciuUpdater.NextBlkAddress * 100 / 16383;
                                // A report is sent only when the whole-number percentage changes.
                                // For example, with NextBlkAddress 8192 the value is 819200 /
                                // 16383 = 50, and blocks that leave it at 50 send no new report.
                                if (progress != ciuUpdater.Progress)
                                {
                                    var remoteResultUpdatingProgress = new DefaultAsyncRemoteResult();
                                    remoteResultUpdatingProgress.IsCompleted = false;
                                    ciuUpdater.Progress = progress;
                                    remoteResultUpdatingProgress.Message = "TransferImage";
                                    remoteResultUpdatingProgress.ProgressRatio = ciuUpdater.Progress;
                                    EventMngr.Response(ciuUpdater.updateEvent, remoteResultUpdatingProgress);
                                }

                                // The updater is passed by reference so the adapter can take the
                                // next block from it. Reaching the completion branch depends on
                                // NextBlkAddress growing between these calls.
                                adapter.SendImage(ref ciuUpdater);
                                RetryTimes = 0;
                                Context.TimeoutStart(150);
                                return;
                            }
                            else if (stateMessageReceived == CIU_MSG.MSG_CUSTOMIZED_TIMEOUT)
                            {
                                if (RetryTimes < 2)
                                {
                                    // The adapter resends the current block instead of advancing,
                                    // so a lost reply does not skip any image data.
                                    adapter.Resend(ref ciuUpdater);
                                    RetryTimes++;
                                    Context.TimeoutStart(150);
                                    return;
                                }
                                else
                                {
                                    DefaultAsyncRemoteResult remoteResult = new DefaultAsyncRemoteResult();
                                    remoteResult.IsCompleted = true;
                                    // Progress is not cleared here, so the failure shows how far
                                    // the transfer got.
                                    remoteResult.ProgressRatio = ciuUpdater.Progress;
                                    remoteResult.Message = "FailedToWriteDataToDevice";
                                    remoteResult.State = AsyncRemoteState.Fail;
                                    EventMngr.Response(ciuUpdater.updateEvent, remoteResult);
                                    Context.TimeoutStart(150);
                                    ciuUpdater.State = CiuUpdateState.End;
                                }
                            }

                            Context.TimeoutStart(150);
                        }
                        else
                        {
                            // The transfer is reported as 100 percent but still not completed,
                            // because the device must still confirm with MSG_REPROG_END.
                            var remoteResult = new DefaultAsyncRemoteResult();
                            remoteResult.IsCompleted = false;
                            ciuUpdater.Progress = 100;
                            remoteResult.Message = "TransferImage";
                            remoteResult.ProgressRatio = ciuUpdater.Progress;
                            EventMngr.Response(ciuUpdater.updateEvent, remoteResult);

                            ciuUpdater.State = CiuUpdateState.WaitComplete;

                            flashBeginTime = DateTime.Now;
                            // A longer first wait of 2000 is given before the flashing progress is
                            // polled.
                            Context.TimeoutStart(2000);
                        }
                        break;
                    }
                case CiuUpdateState.WaitComplete:
                    {
                        Context.TimeoutStop();
                        // The device's end message is acknowledged, success is reported with
                        // IsCompleted true, and the phase is set back to Idle before switching to
                        // the available state.
                        if (stateMessageReceived == CIU_MSG.MSG_REPROG_END)
                        {
                            adapter.SendACKMsg(0, stateMessageReceived);
                            var remoteResult = new DefaultAsyncRemoteResult();
                            remoteResult.IsCompleted = true;
                            ciuUpdater.Progress = 100;
                            remoteResult.Message = "Complete";
                            remoteResult.ProgressRatio = ciuUpdater.Progress;
                            EventMngr.Response(ciuUpdater.updateEvent, remoteResult);
                            ciuUpdater.State = CiuUpdateState.Idle;
                            var availableState = new CIUDeviceAvailableState();
                            Context.SetState(availableState);
                        }
                        else if (stateMessageReceived == CIU_MSG.MSG_DEVICE_FAIL)
                        {
                            // The device could not finish flashing: its fault ends the update.
                            var remoteResult = new DefaultAsyncRemoteResult();
                            remoteResult.IsCompleted = true;
                            remoteResult.ProgressRatio = ciuUpdater.Progress;
                            remoteResult.Message = AnalysisFaultMsg(stateMsg.RecvBuffer.GetBytes());
                            remoteResult.State = AsyncRemoteState.Fail;
                            EventMngr.Response(ciuUpdater.updateEvent, remoteResult);
                            ciuUpdater.State = CiuUpdateState.End;
                            Context.TimeoutStart(150);
                        }
                        else
                        {
                            // Any other message, usually the timer, is treated as a poll while the
                            // device flashes.
                            TimeSpan ts = DateTime.Now.Subtract(flashBeginTime);

                            var remoteResult = new DefaultAsyncRemoteResult();
                            remoteResult.IsCompleted = false;
                            // A rough estimate of one percent for every three elapsed seconds, for
                            // example 90 s gives 30. Only minutes and seconds are counted.
                            ciuUpdater.Progress = (ts.Minutes * 60 + ts.Seconds) / 3;
                            remoteResult.Message = "flashing";
                            remoteResult.ProgressRatio = ciuUpdater.Progress;
                            EventMngr.Response(ciuUpdater.updateEvent, remoteResult);
                            // Past 100 the wait is given up with an UpdateTimeout result.
                            if (ciuUpdater.Progress > 100)
                            {
                                remoteResult = new DefaultAsyncRemoteResult();
                                remoteResult.IsCompleted = true;
                                remoteResult.State = AsyncRemoteState.Fail;
                                remoteResult.Message = "UpdateTimeout";
                                remoteResult.ProgressRatio = ciuUpdater.Progress;
                                EventMngr.Response(ciuUpdater.updateEvent, remoteResult);
                                ciuUpdater.State = CiuUpdateState.End;
                            }
                            // The 5000 wait is re-armed even after the timeout failure, so the
                            // next message reaches End and leaves this state.
                            Context.TimeoutStart(5000);
                        }
                        break;
                    }
                // Reached on the first message after a failure. It resets the phase to Idle and
                // hands control to a new available state without touching the timer.
                case CiuUpdateState.End:
                    {
                        ciuUpdater.State = CiuUpdateState.Idle;
                        var availableState = new CIUDeviceAvailableState();
                        Context.SetState(availableState);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Turns a MSG_DEVICE_FAIL frame into a message. It returns null when the frame is not
        /// exactly six bytes long or when the code at index 4 is not in the list. For example, a
        /// six-byte frame with 6 at index 4 gives "CRCError".
        /// </summary>
        private string AnalysisFaultMsg(byte[] data)
        {
            if (data.Length != 6)
            {
                return null;
            }
            // Index 4 is read as the fault code, which is only safe because the length check above
            // has passed.
            switch ((FAULT_IDENTIFER)data[4])
            {
                case FAULT_IDENTIFER.CIUInternalError:
                    return "CIUIntenalError";
                case FAULT_IDENTIFER.PocketNotAvailable:
                    return "PocketNotAvailable";
                case FAULT_IDENTIFER.TimeoutReached:
                    return "TimeoutReached";
                case FAULT_IDENTIFER.BatteryInPocketCannotReprogram:
                    return "BatteryInPocketCannotReprogram";
                case FAULT_IDENTIFER.InvalidMessageSize:
                    return "InvalidMessageSize";
                case FAULT_IDENTIFER.InvalidFieldValue:
                    return "InvalidFieldValue";
                case FAULT_IDENTIFER.MessageLengthError:
                    return "MessageLengthError";
                case FAULT_IDENTIFER.CRCError:
                    return "CRCError";
                case FAULT_IDENTIFER.MessageOutofSequence:
                    return "MessageOutofSequence";
                case FAULT_IDENTIFER.InvalidMessageReceived:
                    return "InvalidMessageReceived";
                case FAULT_IDENTIFER.ReprogrammingError:
                    return "ReprogrammingError";
                // Codes above 10 have no enum member and fall through to a null message.
                default:
                    return null;
            }
        }
        #endregion
    }
}
