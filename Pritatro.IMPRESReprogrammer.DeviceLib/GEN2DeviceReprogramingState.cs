/*
 * Runs a GEN2 device's pocket firmware update as a state machine keyed on gen2Updater.State.
 * ProcessMessage feeds it device replies and timer expiries, and progress and results go back to
 * the requester through rEventMngr. Idle and InPocketPrepare ask each pocket, from 1 up to the
 * node's pocket count, to enter reprogramming. Once the last pocket is ready, the image is
 * streamed block by block, either once for all pockets or, in serial mode, pocket after pocket
 * with a read-back check after every block. InPocketReset then resets pockets from the highest
 * down to 1, and End reports the outcome from FailedPockets and hands the context to a new
 * GEN2DeviceAvailableState. The retry counters, CurrentPocketNumber and the armed timer carry over
 * between messages, so each branch must leave them ready for the next reply.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using System.Management;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Holds one upgrade's progress in its fields between calls, so the handler for each message
    /// depends on what earlier messages left in gen2Updater and the counters.
    /// </summary>
    internal class GEN2DeviceReprogramingState:IState
    {
        /// <summary>
        /// Carries the sub-state, the loaded image and block position, Progress, PocketNo,
        /// FailedPockets and the requester's updateEvent. It starts in Idle.
        /// </summary>
        private GEN2Updater gen2Updater = new GEN2Updater(GEN2UpdateState.Idle);
        private GEN2CommandEncoder encoder = new GEN2CommandEncoder();
        /// <summary>
        /// Counts resends of the current step. Most steps allow two resends and fail on the third
        /// timeout, while block transfer allows one. It is reset to 0 whenever a step succeeds or a
        /// new step begins.
        /// </summary>
        private int RetryTimes = 0;
        /// <summary>
        /// Kept apart from RetryTimes because a failed read-back sends the block again and resets
        /// RetryTimes for that transfer. Only this counter limits how often one block is redone
        /// after failed comparisons.
        /// </summary>
        private int VerificationRetryTimes = 0;
        /// <summary>
        /// Pockets are numbered from 1. The prepare phase counts up, programming restarts at 1, and
        /// the reset phase counts down from the highest pocket.
        /// </summary>
        byte CurrentPocketNumber = 1;
        private RemoteEventManager rEventMngr = RemoteEventManager.InstanceRemoteEventManager;
        private const int SIZEOF_HEX_FILE = 106495;
        /// <summary>
        /// Allows the first TransferPocketImage report to go out at 0%. Otherwise a report is sent
        /// only when the percentage changes. Cleared again on each MSG_DEVICE_REPROGRAM_PREPARE.
        /// </summary>
        bool PocketsUpgradeStarted = false;
        /// <summary>
        /// Nothing in this class clears it. It decides whether each block is verified, how progress
        /// is split across pockets, and whether a failed transfer gives up one pocket or all of
        /// them.
        /// </summary>
        bool NeedSerialUpgradeOfPockets = false;

        /// <summary>
        /// Only logs. The upgrade begins when MSG_DEVICE_REPROGRAM_PREPARE reaches
        /// ProcessDeviceReprogram in the Idle sub-state.
        /// </summary>
        public void DoEntry(Context Context)
        {
            PritatroIMPRESLogger.log.Info("DoEntry GEN2DeviceReprogramingState for device " + Context.Adapter.DeviceName);
        }

        /// <summary>
        /// Must be set before the first block is sent. The programming and verification branches
        /// read the flag on every message, so changing it midway would mix the two flows.
        /// </summary>
        public void RequiredSerialUpgradeOfPockets()
        {
            NeedSerialUpgradeOfPockets = true;
        }

        public void DoExit(Context Context)
        {
            if (Context == null) return;
            PritatroIMPRESLogger.log.Info("DoExit GEN2DeviceReprogramingState for device " + Context.Adapter.DeviceName);
        }

        public void DoStop(Context Context)
        {
            PritatroIMPRESLogger.log.Info("DoStop GEN2DeviceReprogramingState for device " + Context.Adapter.DeviceName);
            // A null updateEvent means no prepare message was handled yet, so there is no pending
            // request to answer.
            if (gen2Updater.updateEvent == null)
                return;

            PritatroIMPRESLogger.log.Info("DoStop GEN2DeviceReprogramingState Response requester that device is unplugged for device " + Context.Adapter.DeviceName);

            // Closes the pending request as failed with progress 0, so the requester stops waiting
            // for further progress.
            var remoteEventResult = new DefaultAsyncRemoteResult();
            remoteEventResult.IsCompleted = true;
            gen2Updater.Progress = 0;
            remoteEventResult.ProgressRatio = gen2Updater.Progress;
            remoteEventResult.Message = "DeviceIsNotFound";
            remoteEventResult.State = AsyncRemoteState.Fail;
            rEventMngr.AsyncResponse<ProgramingEvent>(gen2Updater.updateEvent, remoteEventResult);
        }

        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null) return;
            StateMessage msg = message as StateMessage;
            if (msg == null) return;
            // A new start request arriving while this state is active is answered with "Busy" and
            // a Fail result. The upgrade already running keeps its state untouched.
            if (msg.DeviceMessage == (int)GEN2_MSG.MSG_GEN2_START_DFU)
            {
                PritatroIMPRESLogger.log.Info("ProcessMessage GEN2DeviceReprogramingState-------->" + (GEN2_MSG)msg.DeviceMessage);
                ProgramingEvent eventData = msg.Tag as ProgramingEvent;
                if (null != eventData)
                {
                    DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();
                    result.IsCompleted = true;
                    gen2Updater.Progress = 0;
                    result.ProgressRatio = gen2Updater.Progress;
                    result.Message = "Busy";
                    result.State = AsyncRemoteState.Fail;
                    rEventMngr.AsyncResponse(eventData, result);
                }
                return;
            }
            // Every other message, including timer expiries, goes to the sub-state machine.
            ProcessDeviceReprogram(message, Context);

            return;
        }

        /// <summary>
        /// Dispatches on gen2Updater.State. Each branch reacts to the message that arrived and
        /// re-arms Context's timer for the reply it waits for next. The retry branches take
        /// MSG_CUSTOMIZED_TIMEOUT as the sign that a wait ran out.
        /// </summary>
        private void ProcessDeviceReprogram(Object message, Context Context)
        {
            StateMessage msg = message as StateMessage;
            GEN2_MSG recvMsg = (GEN2_MSG)msg.DeviceMessage;
            GEN2Adapter adapter = (GEN2Adapter)Context.Adapter;
            // The count is nullable. When it is null, every comparison with CurrentPocketNumber
            // below is false under C#'s lifted operators, so for example MSG_REPROG_READY does
            // nothing in InPocketPrepare.
            uint? NumberOfPockets = Context.DeviceNode.NumOfPocket;

            PritatroIMPRESLogger.log.Info(String.Format(
                "ProcessDeviceReprogram GEN2DeviceReprogramingState---->gen2Updater.State = {0} , message = {1} Channel = {2} Number of pockets = {3} for device {4}", 
                gen2Updater.State, recvMsg, msg.source_channel, NumberOfPockets.ToString(), adapter.DeviceName));
            switch (gen2Updater.State)
            {
                case GEN2UpdateState.Idle:
                    {
                        // Most sub-states stop the timer first because the arriving message ends
                        // the current wait. Any branch that expects another reply arms it again.
                        Context.TimeoutStop();
                        if (recvMsg == GEN2_MSG.MSG_DEVICE_REPROGRAM_PREPARE) //device report to be in reprogram mode, make sure pocket empty
                        {
                            // The request taken from msg.Tag is kept in gen2Updater and used as
                            // the target of every later progress and result response.
                            gen2Updater.updateEvent = msg.Tag as ProgramingEvent;
                            DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();
                            result.IsCompleted = false;
                            gen2Updater.Progress = 0;
                            result.ProgressRatio = gen2Updater.Progress;
                            PocketsUpgradeStarted = false;
                            result.Message = "Begin Prepare Pocket 1";
                            rEventMngr.AsyncResponse(gen2Updater.updateEvent, result);
                            // The StartWriteInPocketReprogram write goes out before the first
                            // start command for the pocket.
                            msg.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReprogram;
                            Context.Adapter.WriteMessage(msg);
                            Context.IsUpgradeInProgress = true;
                            //wait for device reply 'MSG_REPROG_READY',
                            Thread.Sleep(10);
                            gen2Updater.updateEvent = msg.Tag as ProgramingEvent;
                            gen2Updater.PocketNo = CurrentPocketNumber;
                            // Asks pocket CurrentPocketNumber, which is 1 at this point, to
                            // prepare for an image of the requested size. The device's ACK moves
                            // the machine to InPocketPrepare.
                            adapter.SendReprogramStartMsg(gen2Updater.PocketNo, gen2Updater.updateEvent.ImageSize);
                            RetryTimes = 0;
                            Context.TimeoutStart(1000);
                        }
                        else if (recvMsg == GEN2_MSG.MSG_ACK)
                        {
                            // The start command was accepted. The short 150 ms wait in
                            // InPocketPrepare ends either in MSG_REPROG_READY or in a timeout that
                            // resends the start.
                            gen2Updater.State = GEN2UpdateState.InPocketPrepare;
                            RetryTimes = 0;
                            Context.TimeoutStart(150);
                        }
                        else if (recvMsg == GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            // With RetryTimes at 0 and then 1, the start is sent again. The third
                            // timeout in a row gives up. Example: timeouts at 1 s, 2 s and 3 s
                            // lead to two resends and then the failure branch.
                            if (RetryTimes < 2)    //retry timeout
                            {
                                adapter.SendReprogramStartMsg(gen2Updater.PocketNo, gen2Updater.updateEvent.ImageSize);
                                RetryTimes++;
                                Context.TimeoutStart(1000);
                            }
                            else
                            {
                                DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();
                                result.IsCompleted = true;
                                gen2Updater.Progress = 0;
                                result.ProgressRatio = gen2Updater.Progress;
                                result.Message = "FailedToWriteDataToDevice";
                                result.State = AsyncRemoteState.Fail;
                                rEventMngr.AsyncResponse(gen2Updater.updateEvent, result);
                                Context.TimeoutStart(150);
                                // Switching to End with a short timer means End's handler runs on
                                // the next message, usually that timer's expiry.
                                gen2Updater.State = GEN2UpdateState.End;
                            }
                        }
                        else if (recvMsg == GEN2_MSG.MSG_GEN2_RESPONSE_CODE)
                        {
                            DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();
                            result.IsCompleted = true;
                            gen2Updater.Progress = 0;
                            result.ProgressRatio = gen2Updater.Progress;
                            // Turns the device's fault reply into text. It is null unless the
                            // reply is exactly 6 bytes with a known fault code.
                            result.Message = AnalysisFaultMsg(msg.RecvBuffer.GetBytes());
                            result.State = AsyncRemoteState.Fail;
                            rEventMngr.AsyncResponse(gen2Updater.updateEvent, result);
                            Context.TimeoutStart(150);
                            gen2Updater.State = GEN2UpdateState.End;
                        }
                    }
                    break;

                case GEN2UpdateState.InPocketPrepare:   //current pocket send programming start, wait for res
                    {
                        Context.TimeoutStop();
                        // In this sub-state a timeout and a fault reply are handled alike. Both
                        // resend the start to CurrentPocketNumber until the two retries are used
                        // up.
                        if (recvMsg == GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT || recvMsg == GEN2_MSG.MSG_GEN2_RESPONSE_CODE)
                        {
                            if (RetryTimes < 2)    //retry timeout
                            {
                                adapter.SendReprogramStartMsg(CurrentPocketNumber, gen2Updater.updateEvent.ImageSize);
                                RetryTimes++;
                                Context.TimeoutStart(1000);
                            }
                            else
                            {
                                DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();
                                result.IsCompleted = true;
                                gen2Updater.Progress = 0;
                                result.ProgressRatio = gen2Updater.Progress;
                                result.State = AsyncRemoteState.Fail;
                                // A timeout is reported as a plain "Failed", while a fault reply
                                // reports the decoded fault text.
                                if(recvMsg == GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT)
                                    result.Message = "Failed";
                                else
                                     result.Message = AnalysisFaultMsg(msg.RecvBuffer.GetBytes());   
                                rEventMngr.AsyncResponse(gen2Updater.updateEvent, result);
                                gen2Updater.State = GEN2UpdateState.End;
                                Context.TimeoutStart(150);
                            }
                        }
                        else if (recvMsg == GEN2_MSG.MSG_REPROG_READY)
                        {
                            // More pockets remain: acknowledge the ready one, advance, and ask the
                            // next one to prepare. Example: with 3 pockets, READY from pocket 1
                            // leads to pocket 2 and then pocket 3; READY from pocket 3 takes the
                            // next branch.
                            if (CurrentPocketNumber < NumberOfPockets)
                            {
                                adapter.SendACKMsg(CurrentPocketNumber, recvMsg);
                                ++CurrentPocketNumber;
                                

                                DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();
                                result.IsCompleted = false;
                                gen2Updater.Progress = 0;
                                result.ProgressRatio = gen2Updater.Progress;
                                result.Message = "Begin Prepare Pocket " + CurrentPocketNumber;
                                rEventMngr.AsyncResponse(gen2Updater.updateEvent, result);

                                gen2Updater.PocketNo = CurrentPocketNumber;
                                adapter.SendReprogramStartMsg(gen2Updater.PocketNo, gen2Updater.updateEvent.ImageSize);
                                RetryTimes = 0;
                                Context.TimeoutStart(1000);
                            }
                            else if (CurrentPocketNumber == NumberOfPockets)  //wait response of last pocket
                            {
                                adapter.SendACKMsg(CurrentPocketNumber, recvMsg);
                                // Loads the image from the request's hex file, resets Progress,
                                // restarts at pocket 1 and sends the first block. In non-serial
                                // mode this one transfer serves all pockets.
                                gen2Updater.SetImage(gen2Updater.updateEvent.hexfile);
                                gen2Updater.Progress = 0;
                                CurrentPocketNumber = 1;
                                gen2Updater.PocketNo = CurrentPocketNumber;
                                gen2Updater.State = GEN2UpdateState.InPocketPrograming;
                                adapter.SendImage(ref gen2Updater);
                                RetryTimes = 0;
                                Context.TimeoutStart(2000);
                            }
                        }
                        else if (recvMsg == GEN2_MSG.MSG_ACK)
                        {
                            // The device acknowledged but is not ready yet, so the wait for
                            // MSG_REPROG_READY is extended to 2 s with fresh retries.
                            RetryTimes = 0;
                            Context.TimeoutStart(2000);
                        }
                    }
                    break;

                // This state is entered only after a verification timeout on a pocket that is not
                // the last. The next timer tick moves on to the following pocket with the image
                // reloaded, and sends its first block.
                case GEN2UpdateState.NextPocketProgramming:
                    {
                        // This sub-state reacts only to a timer expiry in serial mode and does not
                        // stop the timer. Any other message leaves it waiting.
                        if (NeedSerialUpgradeOfPockets && recvMsg == GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            if (CurrentPocketNumber < NumberOfPockets)
                            {
                                PrepareNextPocketProgramming();
                                adapter.SendImage(ref gen2Updater);
                                Context.TimeoutStart(2000);
                            }
                        }
                    }
                    break;

                case GEN2UpdateState.InPocketPrograming:
                    {
                        Context.TimeoutStop();
                        if (recvMsg == GEN2_MSG.MSG_ACK)
                        {
                            // Each pocket gets an equal share of 0–100 in serial mode, while
                            // non-serial mode uses the whole range for the single transfer. With
                            // integer operands, pocket 2 of 3 with half its image sent gives
                            // 50/3=16 plus 100/3=33, which is 49.
                            var totalPockets = NeedSerialUpgradeOfPockets ? NumberOfPockets : 1;
                            int currentProgress = (int)( (gen2Updater.LineNumber * 100) / gen2Updater.ImageLength() / totalPockets +
                                (CurrentPocketNumber - 1) * 100 / totalPockets);
                            // Reports only when the whole-number percentage moves, which limits
                            // traffic to the requester. The first block of the run still reports
                            // at 0 because PocketsUpgradeStarted is false.
                            if (currentProgress != gen2Updater.Progress || (!PocketsUpgradeStarted && currentProgress == 0))
                            {
                                var writeImageResult = new DefaultAsyncRemoteResult();
                                writeImageResult.IsCompleted = false;
                                PocketsUpgradeStarted = true;
                                gen2Updater.Progress = currentProgress;
                                writeImageResult.Message = "TransferPocketImage";
                                writeImageResult.ProgressRatio = gen2Updater.Progress;
                                rEventMngr.AsyncResponse(gen2Updater.updateEvent, writeImageResult);
                            }
                            RetryTimes = 0;
                            // In serial mode every acknowledged block is read back before the next
                            // one is sent. InPocketVerification decides what comes after.
                            if (NeedSerialUpgradeOfPockets)
                            {
                                gen2Updater.State = GEN2UpdateState.InPocketVerification;
                                adapter.SendVerificationStartMsg(ref gen2Updater);
                                Context.TimeoutStart(2000);
                            }
                            else
                            {
                                // The image is complete, so the reset walk begins at the highest
                                // pocket. InPocketReset counts down to pocket 1.
                                if (gen2Updater.IsPocketFinished())
                                {
                                    PritatroIMPRESLogger.log.Info(String.Format(
                                        "ProcessDeviceReprogram GEN2DeviceReprogramingState verification_result == true && CurrentPocketNumber == NumberOfPockets && gen2Updater.IsPocketFinished() == true for device {0}",
                                        Context.Adapter.DeviceName));
                                    CurrentPocketNumber = (byte)NumberOfPockets;
                                    gen2Updater.State = GEN2UpdateState.InPocketReset;
                                    adapter.SendReset(CurrentPocketNumber);
                                    Context.TimeoutStart(1000);
                                }
                                else
                                {
                                    PritatroIMPRESLogger.log.Info(String.Format(
                                        "ProcessDeviceReprogram GEN2DeviceReprogramingState verification passed, but image is not finished ,send the next part of the image for device {0}",
                                        Context.Adapter.DeviceName));

                                    // More blocks remain, and each one waits up to 2 s for its
                                    // ACK.
                                    adapter.SendImage(ref gen2Updater);
                                    Context.TimeoutStart(2000);
                                }
                            }
                        }
                        else if (recvMsg == GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            // Only one resend of a block is allowed here before the pocket is
                            // given up.
                            if (RetryTimes < 1)
                            {
                                adapter.Resend(ref gen2Updater);
                                RetryTimes++;
                                gen2Updater.writeAttempt++;
                                Context.TimeoutStart(2000);
                            }
                            else
                            {
                                // In non-serial mode a failed transfer ends programming for all
                                // pockets, and all count as failed. In serial mode only this
                                // pocket is given up and the next one starts with a reloaded image.
                                gen2Updater.FailedPockets.Add(CurrentPocketNumber);

                                if (NeedSerialUpgradeOfPockets == false)
                                {
                                    // The one transfer was for every pocket, so none got the image.
                                    for (int i = 1; i <= NumberOfPockets; i++)
                                        gen2Updater.FailedPockets.Add(i);
                                    gen2Updater.State = GEN2UpdateState.InPocketReset;
                                    CurrentPocketNumber = (byte)NumberOfPockets;
                                    adapter.SendReset(CurrentPocketNumber);
                                }
                                else
                                {
                                    if (CurrentPocketNumber < NumberOfPockets)
                                    {
                                        PrepareNextPocketProgramming();
                                        adapter.SendImage(ref gen2Updater);
                                    }
                                    else
                                    {
                                        // The last pocket in serial mode failed, so no pocket is
                                        // left to program and the reset walk begins from the top.
                                        gen2Updater.State = GEN2UpdateState.InPocketReset;
                                        CurrentPocketNumber = (byte)NumberOfPockets;
                                        msg.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReset;
                                        Context.Adapter.WriteMessage(msg);
                                        adapter.SendReset(CurrentPocketNumber);
                                    }
                                }
                                // Whichever path was taken, the next step starts with fresh
                                // retries and a 2 s wait.
                                RetryTimes = 0;
                                Context.TimeoutStart(2000);
                            }
                        }
                    }
                    break;

                case GEN2UpdateState.InPocketVerification:
                    {
                        // This array is replaced by GetDeviceData through ref. Its size matters
                        // only if msg is null, when the zero-filled array reaches the comparison.
                        var DataLength = gen2Updater.DataLength();
                        var result_data = new byte[gen2Updater.DataLength()];
                        bool verification_result = false;
                        Context.TimeoutStop();
                        if (recvMsg == GEN2_MSG.MSG_DEVICE_READ)
                        {
                            // MSG_DEVICE_READ carries the read-back data. It is acknowledged
                            // first, then compared with what was sent.
                            adapter.SendACKMsg(CurrentPocketNumber, recvMsg);
                            RetryTimes = 0;
                            GetDeviceData(msg, ref result_data);
                            verification_result = gen2Updater.VerifyImageResult(result_data);
                            if (verification_result)
                            {
                                // The last pocket's final block verified, so programming is over.
                                // The return skips the checks below, which would otherwise call
                                // PrepareNextPocketProgramming beyond the last pocket.
                                if (CurrentPocketNumber == NumberOfPockets && gen2Updater.IsPocketFinished())
                                {
                                    CurrentPocketNumber = (byte)NumberOfPockets;
                                    gen2Updater.State = GEN2UpdateState.InPocketReset;
                                    msg.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReset;
                                    Context.Adapter.WriteMessage(msg);
                                    adapter.SendReset(CurrentPocketNumber);
                                    Context.TimeoutStart(1000);
                                    return;
                                }
                            }

                            // A pocket other than the last is finished, so the next pocket starts
                            // with the image reloaded from its first block.
                            if (verification_result && gen2Updater.IsPocketFinished())
                            {
                                PrepareNextPocketProgramming();
                                adapter.SendImage(ref gen2Updater);
                                Context.TimeoutStart(2000);
                            }
                            else if (verification_result && !gen2Updater.IsPocketFinished())
                            {
                                adapter.SendImage(ref gen2Updater);
                                gen2Updater.State = GEN2UpdateState.InPocketPrograming;
                                RetryTimes = 0;
                                VerificationRetryTimes = 0;
                                Context.TimeoutStart(2000);
                            }
                            else if (!verification_result)
                            {
                                // A mismatch resends the same block up to twice. Returning to
                                // InPocketPrograming lets that resend's ACK trigger a fresh
                                // read-back.
                                if (VerificationRetryTimes < 2)
                                {
                                    VerificationRetryTimes++;
                                    adapter.Resend(ref gen2Updater);
                                    gen2Updater.State = GEN2UpdateState.InPocketPrograming;
                                    RetryTimes = 0;
                                    gen2Updater.writeAttempt++;
                                    Context.TimeoutStart(2000);
                                }
                                else
                                {
                                    // After three mismatches the pocket is recorded as failed. The
                                    // last pocket then leads to the reset walk, and any other
                                    // pocket leads to the next pocket.
                                    gen2Updater.FailedPockets.Add(CurrentPocketNumber);

                                    if (CurrentPocketNumber == NumberOfPockets)
                                    {
                                        CurrentPocketNumber = (byte)NumberOfPockets;
                                        gen2Updater.State = GEN2UpdateState.InPocketReset;
                                        msg.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReset;
                                        Context.Adapter.WriteMessage(msg);
                                        adapter.SendReset(CurrentPocketNumber);
                                        Context.TimeoutStart(1000);
                                    }
                                    else
                                    {
                                        PrepareNextPocketProgramming();
                                        adapter.SendImage(ref gen2Updater);
                                        Context.TimeoutStart(2000);
                                    }
                                    RetryTimes = 0;
                                    VerificationRetryTimes = 0;
                                }
                            }
                        }
                        else if (recvMsg == GEN2_MSG.MSG_ACK)
                        {
                            // The device acknowledged the verification request, so the wait for
                            // MSG_DEVICE_READ is extended.
                            Context.TimeoutStart(2000);
                        }
                        else if (recvMsg == GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            // The verification request is sent up to two more times before the
                            // pocket is given up.
                            if (RetryTimes < 2)
                            {
                                adapter.SendVerificationStartMsg(ref gen2Updater);
                                RetryTimes++;
                                Context.TimeoutStart(2000);
                            }
                            else
                            {
                                gen2Updater.FailedPockets.Add(CurrentPocketNumber);

                                if (CurrentPocketNumber < NumberOfPockets)
                                {
                                    // Nothing is sent now. The 2 s timer armed below brings the
                                    // timeout that NextPocketProgramming acts on.
                                    gen2Updater.State = GEN2UpdateState.NextPocketProgramming;
                                }
                                else
                                {
                                    gen2Updater.State = GEN2UpdateState.InPocketReset;
                                    CurrentPocketNumber = (byte)NumberOfPockets;
                                    msg.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReset;
                                    Context.Adapter.WriteMessage(msg);
                                    adapter.SendReset(CurrentPocketNumber);
                                }
                                RetryTimes = 0;
                                VerificationRetryTimes = 0;
                                Context.TimeoutStart(2000);
                            }
                        }
                    }
                    break;

                // Pockets are reset one at a time from CurrentPocketNumber down to 1, each waiting
                // for its own ACK.
                case GEN2UpdateState.InPocketReset:
                    {
                        Context.TimeoutStop();
                        // The ACK from a pocket above 1 moves the reset to the pocket below it.
                        if (recvMsg == GEN2_MSG.MSG_ACK && CurrentPocketNumber > 1)
                        {
                            --CurrentPocketNumber;
                            adapter.SendReset(CurrentPocketNumber);
                            RetryTimes = 0;
                            Context.TimeoutStart(1000);
                        }
                        else if (recvMsg == GEN2_MSG.MSG_ACK && CurrentPocketNumber == 1)
                        {
                            var reset_res = new DefaultAsyncRemoteResult();
                            // End is set before the loop below, so the 150 ms timer armed
                            // afterwards leads into End's handler.
                            gen2Updater.State = GEN2UpdateState.End;
                            gen2Updater.Progress = 0;
                            // Runs 60 times, for i from 0 to 59000 in steps of 1000. Each pass
                            // sleeps 50 ms, so the caller is blocked for about 3 s while
                            // "resetting" is reported at Progress*100/60: 0, 1, 3, … up to 98.
                            for (int i = 0; i < 60000; i += 1000)
                            {
                                System.Threading.Thread.Sleep(50);
                                reset_res.ProgressRatio = (int)(gen2Updater.Progress * 100 / 60);
                                reset_res.Message = "resetting";
                                rEventMngr.AsyncResponse(gen2Updater.updateEvent, reset_res);
                                gen2Updater.Progress++;
                            }
                            msg.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReset;
                            Context.Adapter.WriteMessage(msg);
                            Context.TimeoutStart(150);
                        }
                        else if (recvMsg == GEN2_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            // A reset that is not acknowledged is sent again up to twice before
                            // the pocket is recorded as failed.
                            if (RetryTimes < 2)
                            {
                                adapter.SendReset(CurrentPocketNumber);
                                RetryTimes++;
                                Context.TimeoutStart(1000);
                            }
                            else
                            {
                                // A pocket that never acknowledges its reset is recorded as
                                // failed. The walk then goes on to the pocket below, and after
                                // pocket 1 it goes to End.
                                gen2Updater.FailedPockets.Add(CurrentPocketNumber);

                                if (CurrentPocketNumber > 1)
                                {
                                    CurrentPocketNumber--;
                                    RetryTimes = 0;
                                    adapter.SendReset(CurrentPocketNumber);
                                    Context.TimeoutStart(1000);
                                }
                                else
                                {
                                    gen2Updater.State = GEN2UpdateState.End;
                                    Context.TimeoutStart(150);
                                }
                            }
                        }
                    }
                    break;

                // Acts on whatever message arrives first after the switch to End and reports the
                // outcome from FailedPockets.
                case GEN2UpdateState.End:
                    {
                        Context.TimeoutStop();
                        var result = new DefaultAsyncRemoteResult();
                        bool needRetry = false;
                        // FailedPockets is only checked for membership here, so a pocket added
                        // more than once changes nothing.
                        if (gen2Updater.FailedPockets.Count > 0)
                        {
                            // needRetry becomes true if at least one pocket is missing from
                            // FailedPockets. Example: 3 pockets with {2} failed gives
                            // "ProgPartiallyComplete", while {1,2,3} gives "ReprogrammingError".
                            for (int i = 1; i <= NumberOfPockets; ++i)
                                if (!gen2Updater.FailedPockets.Contains(i))
                                    needRetry = true;

                            result.IsCompleted = true;
                            gen2Updater.Progress = 0;
                            if (needRetry)
                                result.Message = "ProgPartiallyComplete";
                            else result.Message = "ReprogrammingError";
                            result.State = AsyncRemoteState.Fail;
                            result.ProgressRatio = gen2Updater.Progress;

                            rEventMngr.AsyncResponse(gen2Updater.updateEvent, result);
                        }
                        else
                        {
                            result.IsCompleted = true;
                            gen2Updater.Progress = 0;
                            result.Message = "Complete";
                            result.ProgressRatio = gen2Updater.Progress;
                            rEventMngr.AsyncResponse(gen2Updater.updateEvent, result);
                        }

                        // Blocks the caller for 1 s before the StartWriteInPocketReprogram write
                        // to the adapter.
                        Thread.Sleep(1000);
                        StateMessage to_device = new StateMessage();
                        to_device.WriteMessage = (int)WriteMsgStart.StartWriteInPocketReprogram;
                        Context.Adapter.WriteMessage(to_device);
                        // Arms the timer with its default length, which then belongs to the state
                        // set below.
                        Context.TimeoutStart();
                        adapter.IsChargerPresent = false;
                        // The new available state is told to send the device info message.
                        // IsUpgradeInProgress is cleared before SetState hands over the context.
                        GEN2DeviceAvailableState availableState = new GEN2DeviceAvailableState();
                        availableState.IsSendDeviceInfoMessage = true;
                        Context.IsUpgradeInProgress = false;
                        Context.SetState(availableState);
                    }
                    break;
            }
        }

        /// <summary>
        /// Strips the reply down to its data bytes by passing 12 and RecvBuffer.Length − 13 to
        /// GetBytes. Example: a 45-byte reply gives 32. Because buffer is passed by ref, the
        /// caller's array is replaced.
        /// </summary>
        private void GetDeviceData(StateMessage msg, ref byte[] buffer)
        {
            if (msg == null) return;
            int length = msg.RecvBuffer.Length - 13;
            buffer = msg.RecvBuffer.GetBytes(12, length); 
        }

        /// <summary>
        /// Used whenever a serial-mode pocket ends, whether it passed or failed. It moves to the
        /// next pocket, reloads the image so the transfer restarts at the first block, and clears
        /// both retry counters. The caller must check that a next pocket exists, then send the
        /// first block and arm the timer.
        /// </summary>
        private void PrepareNextPocketProgramming()
        {
            ++CurrentPocketNumber;    //pocket index start at 1
            gen2Updater.PocketNo = CurrentPocketNumber;
            gen2Updater.SetImage(gen2Updater.updateEvent.hexfile);
            gen2Updater.State = GEN2UpdateState.InPocketPrograming;
            RetryTimes = 0;
            VerificationRetryTimes = 0;
        }

        /// <summary>
        /// Needs a reply of exactly 6 bytes and reads the fault code at index 4. It returns null
        /// for any other length or an unlisted code, and that null then becomes the result Message.
        /// </summary>
        private string AnalysisFaultMsg(byte[] data)
        {
            if (data.Length != 6)
                return null;

            switch((FAULT_IDENTIFER)data[4])
            {
                case FAULT_IDENTIFER.GEN2InternalError:
                    return "GEN2IntenalError";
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
            }
            return null;
        }

        /// <summary>
        /// Its values are implicit, 0 to 10 in declaration order, and the device's fault byte is
        /// cast straight to this type. Reordering or inserting members would change which text each
        /// code maps to.
        /// </summary>
        private enum FAULT_IDENTIFER
        {        
            GEN2InternalError,
            PocketNotAvailable,
            InvalidMessageSize,
            InvalidFieldValue,
            TimeoutReached,
            MessageLengthError,
            CRCError,
            BatteryInPocketCannotReprogram,
            MessageOutofSequence,
            ReprogrammingError,
            InvalidMessageReceived
        }
    }
}
