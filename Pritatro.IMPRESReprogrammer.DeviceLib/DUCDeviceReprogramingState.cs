/*
 * Drives one reprogramming session of a DUC device as a state of a Context, reacting to each
 * StateMessage it is handed. A DucUpdater keeps the phase: wait for the start acknowledgement,
 * wait for READY, send the USB image block by block, send the pocket image, then wait for the end
 * message. Every phase first stops the context timeout, acts on the message or on
 * MSG_CUSTOMIZED_TIMEOUT, sends through the DUCAdapter, reports progress to the stored
 * ProgramingEvent through RemoteEventManager.AsyncResponse, and usually rearms the timeout. The
 * updater and RetryTimes persist between calls, and the session ends by switching the context to
 * DUCDeviceAvailableState.
 */
using System;
using System.Text;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    class DUCDeviceReprogramingState : IState
    {
        /// <summary>
        /// Holds the session across messages: its phase, loaded image, progress and the
        /// ProgramingEvent that receives every report. It starts Idle and is set back to Idle on
        /// completion or in End. Its updateEvent stays null until a PREPARE message arrives, which
        /// is what DoStop tests.
        /// </summary>
        DucUpdater ducUpdater = new DucUpdater(DucUpdateState.Idle);
        RemoteEventManager EventMngr = RemoteEventManager.InstanceRemoteEventManager;
        /// <summary>
        /// Set when the pocket transfer finishes and read in WaitComplete to turn elapsed time into
        /// a progress estimate.
        /// </summary>
        DateTime flashBeginTime;
        /// <summary>
        /// Nothing is sent on entry; the session only begins when a MSG_DEVICE_REPROGRAM_PREPARE
        /// message arrives in the Idle phase.
        /// </summary>
        public void DoEntry(Context Context)
        { }
        /// <summary>
        /// Stops the armed timeout so it does not go on running after the context leaves this
        /// state.
        /// </summary>
        public void DoExit(Context Context)
        {
            if (Context == null)
                return;
            Context.TimeoutStop();
        }
        /// <summary>
        /// If a programming request has been registered, it is closed with a completed failure
        /// "DeviceIsNotFound" and progress 0. With no request yet, nothing is reported. The updater
        /// phase is not changed here.
        /// </summary>
        public void DoStop(Context Context)
        {
            if ((ducUpdater.updateEvent == null))
                return;
            {
                DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                state.IsCompleted = true;
                ducUpdater.Progress = 0;
                state.ProgressRatio = ducUpdater.Progress;
                state.Message = "DeviceIsNotFound";
                state.State = AsyncRemoteState.Fail;
                EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
            }   
        }

        /// <summary>
        /// A null context or a message that is not a StateMessage is ignored. Every other message
        /// goes to ProcessDeviceReprogram, apart from the CIU programming request below.
        /// </summary>
        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null)
                return;
            StateMessage sm = message as StateMessage;
            if (sm == null)
                return;
            // A new programming request that arrives while a session runs is answered at once with
            // a completed "Busy" failure on that request's own event. The current session and its
            // updateEvent are not touched.
            if (sm.DeviceMessage == (int)CIU_MSG.MSG_PROGRAMING_CIU_NECESSARY)
            {
                ProgramingEvent Event = sm.Tag as ProgramingEvent;
                if(Event != null)
                {
                    DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                    state.IsCompleted = true;
                    ducUpdater.Progress = 0;
                    state.ProgressRatio = ducUpdater.Progress;
                    state.Message = "Busy";
                    state.State = AsyncRemoteState.Fail;
                    EventMngr.AsyncResponse<ProgramingEvent>(Event, state, null);
                }
                return;
            } 
            ProcessDeviceReprogram(message, Context);         
        }

        /// <summary>
        /// Counts resends since the last success. It is reset when the start message or a fresh
        /// block is sent. Because of the "&lt; 2" checks, two resends are allowed, so the third
        /// timeout in a row fails the session.
        /// </summary>
        private int RetryTimes = 0;
        /// <summary>
        /// Relies on ProcessMessage having already checked that the message is a StateMessage and
        /// that the context is not null. It also assumes Context.Adapter is a DUCAdapter.
        /// </summary>
        void ProcessDeviceReprogram(object message, Context Context)
        {
            StateMessage sm = message as StateMessage;
            // The CIU_MSG NACK code is compared below by casting it to DUC_MSG, so both enums are
            // matched on the same numeric DeviceMessage.
            DUC_MSG message_enum = (DUC_MSG)sm.DeviceMessage;
            DUCAdapter adapter = Context.Adapter as DUCAdapter;
            PritatroIMPRESLogger.log.Info(string.Format("ProcessDeviceReprogram DUCDeviceReprogrammingState DeviceMessage : {0} ,ducUpdater.State : {1}", (CIU_MSG)sm.DeviceMessage, ducUpdater.State));
            // Each case stops the timer first and restarts it on most paths, so that only one
            // timeout is pending for the next call.
            switch (ducUpdater.State)
            {
                case DucUpdateState.Idle:
                    {
                        Context.TimeoutStop();
                        // Stores the request, reports "Begin" with progress 0 and not completed,
                        // and sends the start message. The phase stays Idle until the device sends
                        // an ACK.
                        if (message_enum == DUC_MSG.MSG_DEVICE_REPROGRAM_PREPARE)
                        {
                            ducUpdater.updateEvent = sm.Tag as ProgramingEvent;
                            DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                            state.IsCompleted = false;
                            ducUpdater.Progress = 0;
                            state.ProgressRatio = ducUpdater.Progress;
                            state.Message = "Begin";
                            EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                            ducUpdater.updateEvent = sm.Tag as ProgramingEvent;
                            adapter.SendReprogramStartMsg();
                            RetryTimes = 0;
                            Context.TimeoutStart(150);

                        }

                        // The start message was acknowledged. The ACK is answered and the session
                        // moves to Start, which waits for READY within 150.
                        if (message_enum == DUC_MSG.MSG_ACK)
                        {
                            adapter.SendACKMsg(0, message_enum);
                            ducUpdater.State = DucUpdateState.Start;
                            Context.TimeoutStart(150);
                        }

                        // A timeout before the ACK resends the start message. This happens while
                        // RetryTimes is 0 or 1; the third timeout reports
                        // "FailedToWriteDataToDevice" instead.
                        if (message_enum == DUC_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            if (RetryTimes < 2)
                            {
                                adapter.SendReprogramStartMsg();
                                RetryTimes++;
                                Context.TimeoutStart(150);
                            }
                            else
                            {
                                DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                                state.IsCompleted = true;
                                ducUpdater.Progress = 0;
                                state.ProgressRatio = ducUpdater.Progress;
                                state.Message = "FailedToWriteDataToDevice";
                                state.State = AsyncRemoteState.Fail;
                                EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                                // Arming the timer after moving to End lets the next message, or
                                // this timeout, run the End case and leave the state.
                                Context.TimeoutStart(150);
                                ducUpdater.State = DucUpdateState.End;
                            }
                        }

                        // The failure text comes from AnalysisFaultMsg on the raw bytes received.
                        // It is null when the reply is not six bytes long or the fault code is not
                        // known.
                        if (message_enum ==(DUC_MSG)(CIU_MSG.MSG_NACK))
                        {
                            DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                            state.IsCompleted = true;
                            ducUpdater.Progress = 0;
                            state.ProgressRatio = ducUpdater.Progress;
                            state.Message = AnalysisFaultMsg(sm.RecvBuffer.GetBytes());
                            state.State = AsyncRemoteState.Fail;
                            EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                            Context.TimeoutStart(150);
                            ducUpdater.State = DucUpdateState.End;
                        }

                    }
                    break;
                // The Start phase waits for READY. A timeout fails with "Failed", and a NACK fails
                // with the decoded fault text. Either one moves the session to End.
                case DucUpdateState.Start:
                    {
                        Context.TimeoutStop();
                        if (message_enum == DUC_MSG.MSG_CUSTOMIZED_TIMEOUT || message_enum == (DUC_MSG)CIU_MSG.MSG_NACK)
                        {
                            DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                            state.IsCompleted = true;
                            ducUpdater.Progress = 0;
                            state.ProgressRatio = ducUpdater.Progress;
                            state.State = AsyncRemoteState.Fail;
                            if (message_enum == DUC_MSG.MSG_CUSTOMIZED_TIMEOUT)
                                state.Message = "Failed";
                            else
                                state.Message = AnalysisFaultMsg(sm.RecvBuffer.GetBytes());
                            EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                            ducUpdater.State = DucUpdateState.End;
                            Context.TimeoutStart(150);
                            break;
                        }
                        // READY loads the USB image, which resets NextBlkAddress and isFlashing.
                        // TrunkNo 0 marks the USB image, and the pocket image later gets 1. No
                        // block is sent yet: the 150 timeout that follows starts the transfer.
                        if (message_enum == DUC_MSG.MSG_REPROG_READY)
                        {
                            adapter.SendACKMsg(0, message_enum);
                            ducUpdater.SetImage(ducUpdater.updateEvent.usbImage);
                            ducUpdater.TrunkNo = 0;
                            ducUpdater.isFlashing = false;
                            ducUpdater.State = DucUpdateState.InUSBPrograming;
                            Context.TimeoutStart(150);
                        }
                        else
                        {
                            // Any other message keeps the wait for READY going.
                            Context.TimeoutStart(150);
                        }
                    }
                    break;
                case DucUpdateState.InUSBPrograming:
                {
                    Context.TimeoutStop();
                    // The USB phase runs while NextBlkAddress is below 16383. Once it reaches that
                    // value, the branch below switches to the pocket image.
                    if (ducUpdater.NextBlkAddress < 16383)
                    {
                        // Because && binds tighter than ||, this reads as (not flashing and
                        // timeout) or ACK. The first timeout after READY therefore starts sending,
                        // and from then on each ACK sends the next block.
                        if ((ducUpdater.isFlashing == false) && (message_enum == DUC_MSG.MSG_CUSTOMIZED_TIMEOUT) || (message_enum == DUC_MSG.MSG_ACK))
                        {
                            ducUpdater.isFlashing = true;
                            // Percentage of 16383. For example, NextBlkAddress 8192 gives 819200 /
                            // 16383 = 50 in integer division. A report goes out only when this
                            // value changes.
                            int progress = (ducUpdater.NextBlkAddress * 100) / 16383;
                            if (progress != ducUpdater.Progress)
                            {
                                DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                                state.IsCompleted = false;
                                ducUpdater.Progress = progress;
                                state.Message = "TransferUsbImage";
                                state.ProgressRatio = ducUpdater.Progress;
                                EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                            }
                            // A new block is going out, so the resend count starts again.
                            adapter.SendImage(ref ducUpdater);
                            RetryTimes = 0;
                            Context.TimeoutStart(150);
                            break;
                        }
                        else if (message_enum == DUC_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            if(RetryTimes < 2)
                            {
                                adapter.Resend(ref ducUpdater);
                                RetryTimes++;
                                Context.TimeoutStart(150);
                                break;
                            }
                            else
                            {
                                DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                                state.IsCompleted = true;
                                state.ProgressRatio = ducUpdater.Progress;
                                state.Message = "FailedToWriteDataToDevice";
                                state.State = AsyncRemoteState.Fail;
                                EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                                Context.TimeoutStart(150);
                                ducUpdater.State = DucUpdateState.End;
                            }                         
                        }
                        // Reached after the failure branch or after any other message. The timer
                        // is rearmed, so the transfer keeps waiting.
                        Context.TimeoutStart(150);
                    }
                    else
                    {
                        // USB image finished. The code reports 100, loads the pocket image with
                        // TrunkNo 1 and resets Progress to 0 so the first pocket percentage is
                        // reported. SetImage also clears isFlashing, so the next timeout starts
                        // the pocket transfer.
                        DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                        state.IsCompleted = false;
                        ducUpdater.Progress = 100;
                        state.Message = "TransferUsbImage";
                        state.ProgressRatio = ducUpdater.Progress;
                        EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                        ducUpdater.SetImage(ducUpdater.updateEvent.pocketImage);
                        ducUpdater.TrunkNo = 1;
                        ducUpdater.Progress = 0;
                        ducUpdater.State = DucUpdateState.InPocketPrograming;
                        Context.TimeoutStart(150);
                    }
                } break;
                case DucUpdateState.InPocketPrograming:
                {
                    Context.TimeoutStop();
                    // Same loop as the USB phase, with a limit of 106495. For example,
                    // NextBlkAddress 53248 gives 5324800 / 106495 = 50.
                    if (ducUpdater.NextBlkAddress < 106495)
                    {
                        if ((ducUpdater.isFlashing == false) && (message_enum == DUC_MSG.MSG_CUSTOMIZED_TIMEOUT) || (message_enum == DUC_MSG.MSG_ACK))
                        {
                            ducUpdater.isFlashing = true;
                            int progress = (ducUpdater.NextBlkAddress * 100) / 106495;
                            if (progress != ducUpdater.Progress)
                            {
                                DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                                state.IsCompleted = false;
                                ducUpdater.Progress = progress;
                                state.Message = "TransferPocketImage";
                                state.ProgressRatio = ducUpdater.Progress;
                                EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                            }
                            adapter.SendImage(ref ducUpdater);
                            RetryTimes = 0;
                            Context.TimeoutStart(150);
                            break;
                        }
                        else if (message_enum == DUC_MSG.MSG_CUSTOMIZED_TIMEOUT)
                        {
                            if (RetryTimes < 2 )
                            {
                                adapter.Resend(ref ducUpdater);
                                // writeAttempt is only counted in this pocket phase; the USB phase
                                // does not change it.
                                ducUpdater.writeAttempt++;
                                RetryTimes++;
                                Context.TimeoutStart(150);
                                break;
                            }
                            else
                            {
                                DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                                state.IsCompleted = true;
                                state.ProgressRatio = ducUpdater.Progress;
                                state.Message = "FailedToWriteDataToDevice";
                                state.State = AsyncRemoteState.Fail;
                                EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                                Context.TimeoutStart(150);
                                ducUpdater.State = DucUpdateState.End;
                            }                          
                        }
                        Context.TimeoutStart(150);
                    }
                    else
                    {
                        DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                        state.IsCompleted = false;
                        ducUpdater.Progress = 100;
                        state.Message = "TransferPocketImage";
                        state.ProgressRatio = ducUpdater.Progress;
                        EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                        // The whole pocket image has been sent. The code records the start of the
                        // device's own flashing and allows 2000 for the first check.
                        ducUpdater.State =  DucUpdateState.WaitComplete;
                        this.flashBeginTime = DateTime.Now;
                        Context.TimeoutStart(2000);
                    }
                } break;
                // Any message other than REPROG_END, including the timeout, updates an estimate of
                // the flashing progress based on elapsed time.
                case DucUpdateState.WaitComplete:
                {
                    Context.TimeoutStop();
                    // The device reports it is done. The end message is acknowledged and
                    // "Complete" is reported as completed. The updater goes back to Idle and the
                    // context returns to the available state.
                    if (message_enum == DUC_MSG.MSG_REPROG_END)
                    {
                        adapter.SendACKMsg(0, message_enum);
                        DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                        state.IsCompleted = true;
                        ducUpdater.Progress = 100;
                        state.Message = "Complete";
                        state.ProgressRatio = ducUpdater.Progress;
                        EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                        ducUpdater.State = DucUpdateState.Idle;
                        DUCDeviceAvailableState available = new DUCDeviceAvailableState();
                        Context.SetState(available);
                        break;
                    }
                    else
                    {
                        // The estimate is (minutes * 60 + seconds) / 4. For example, 2 min 10 s
                        // gives 130 / 4 = 32. It passes 100 after 404 s, because 404 / 4 = 101,
                        // and that triggers "UpdateTimeout".
                        TimeSpan diff = DateTime.Now.Subtract(this.flashBeginTime);
                        DefaultAsyncRemoteResult state = new DefaultAsyncRemoteResult();
                        state.IsCompleted = false;
                        ducUpdater.Progress = (diff.Minutes * 60 + diff.Seconds) / 4;
                        state.Message = "flashing";
                        state.ProgressRatio = ducUpdater.Progress;
                        EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                        if (ducUpdater.Progress > 100)
                        {
                            state = new DefaultAsyncRemoteResult();
                            state.IsCompleted = true;
                            state.State = AsyncRemoteState.Fail;
                            ducUpdater.Progress = 100;
                            state.Message = "UpdateTimeout";
                            state.ProgressRatio = ducUpdater.Progress;
                            EventMngr.AsyncResponse<ProgramingEvent>(ducUpdater.updateEvent, state, null);
                            ducUpdater.State = DucUpdateState.End;
                        }
                        // The check is repeated every 5000, whether the session keeps waiting or
                        // has just moved to End.
                        Context.TimeoutStart(5000);
                    }
                     
                } break;
                // Terminal phase, used after a failure. It puts the updater back to Idle and hands
                // the context to DUCDeviceAvailableState without another report, because the
                // failure was already sent.
                case DucUpdateState.End:
                {
                        Context.TimeoutStop();
                        ducUpdater.State = DucUpdateState.Idle;
                        DUCDeviceAvailableState available = new DUCDeviceAvailableState();
                        Context.SetState(available);
                } break;
            }
        }

        /// <summary>
        /// Fault codes read from byte index 4 of a six-byte NACK reply.
        /// </summary>
        private enum FAULT_IDENTIFER
        {
            DUCInternalError = 0x0,
            PocketNotAvailable = 0x1,
            InvalidMessageSize = 0x2,
            InvalidFieldValue = 0x3,
            TimeoutReached = 0x4,
            MessageLengthError = 0x5,
            CRCError = 0x6,
            BatteryInPocketCannotReprogram = 0x7,
            MessageOutofSequence = 0x8,
            ReprogrammingError = 0x9,
            InvalidMessageReceived = 0xA,
        };

        /// <summary>
        /// Maps the fault code of a NACK reply to a name for the report message. It returns null
        /// for any length other than 6 and for codes that have no case.
        /// </summary>
        private string AnalysisFaultMsg(byte[] data)
        {
            if (data.Length != 6)
                return null;
            switch((FAULT_IDENTIFER)data[4])
            {
                case FAULT_IDENTIFER.DUCInternalError:
                  return "DUCIntenalError";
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
                default:
                    break;
            }
            return null;
        }
    }
}
