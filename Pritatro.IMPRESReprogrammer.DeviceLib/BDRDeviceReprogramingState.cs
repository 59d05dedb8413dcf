/*
 * Drives the flash reprogramming of a BDR device as one state of the hardware state machine.
 * DoEntry loads the image from the attached request and reports progress 0. It then asks the
 * adapter to erase the sector and, if that works, sends the first block and starts a timer. Each
 * later device reply or timeout message arrives in ProcessMessage, which moves the shared
 * BDRUpdater through a write then read-back cycle per block until the image is done or retries run
 * out. HandleEnd reports the final result and switches the context to BDRDeviceAvailableState,
 * DoExit stops the timer, and DoStop reports a DeviceIsNotFound failure.
 */
using System;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;


namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /*!
     * \brief
     * BDR Method Of Hardware FSM, State Of BDR USB Device's Reprogramming Method.
     * 
     * \note
     * Hardware FSM State.
     * 
    */
    public class BDRDeviceReprogramingState : IState
    {
        /// <summary>
        /// The updater begins in STATE_ERASE_SECTOR and moves to STATE_WRITE_DATA only after the
        /// erase succeeds in DoEntry; ProcessDeviceReprogram ignores every message while it is
        /// still in the erase state.
        /// </summary>
        private BDRUpdater _bdrUpdater = new BDRUpdater(BDRUpdateState.STATE_ERASE_SECTOR);
        private RemoteEventManager EventMngr = RemoteEventManager.InstanceRemoteEventManager;

        /// <summary>
        /// Replacing the updater through the setter swaps all transfer data at once: the image,
        /// block offsets, retry counters, progress and the request that results are sent to.
        /// DoEntry loads an image only when updateEvent is already set on it.
        /// </summary>
        public BDRUpdater bdrUpdater
        {
            get { return _bdrUpdater; }
            set { _bdrUpdater = value; }
        }
        
        //-----------------------------------------------------------------
        public void DoEntry(Context Context)
        {
            // A null context returns before any report is sent, so the requester gets neither a
            // Begin nor a Failed result.
            if (Context == null) return;
            PritatroIMPRESLogger.log.Info("DoEntry BDRDeviceReprogrammingState");
            if (_bdrUpdater.updateEvent != null)
            {
                PritatroIMPRESLogger.log.Info("DoEntry BDRDeviceReprogrammingState _bdrUpdater.updateEvent != null");
                // SetImage copies the bytes into its own array and rewinds the block offsets to 0,
                // so clearing usbImage on the next line drops only the request's reference while
                // the updater keeps its copy.
                _bdrUpdater.SetImage(_bdrUpdater.updateEvent.usbImage);
                _bdrUpdater.updateEvent.usbImage = null;
            }
               

            // tell caller that device is busy
                DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();
                result.IsCompleted = false;

                // The first Begin report carries progress 0 with IsCompleted false, so the
                // requester learns the device is busy before the erase is attempted.
                _bdrUpdater.Progress = 0;
                result.ProgressRatio = _bdrUpdater.Progress;
                result.Message = "Begin";
                result.State = AsyncRemoteState.Success;
                EventMngr.Response(_bdrUpdater.updateEvent, result);

            // send erase msg
            bool eraseSus = (Context.Adapter as BDRAdapter).SendEraseSector(BDRUpdater.LATEST_SW_SECTOR);
            // The erase targets LATEST_SW_SECTOR, the sector constant defined beside
            // LATEST_SW_ADDRESS in BDRUpdater, and its boolean result chooses the branch below.
            PritatroIMPRESLogger.log.Info("DoEntry BDRDeviceReprogrammingState eraseSus = " + Convert.ToString(eraseSus));
            result = new DefaultAsyncRemoteResult();
            // If the erase fails, no block is sent. Setting Fail and calling HandleEnd moves the
            // device to the available state, so the failure is reported first.
            if (!eraseSus)
            {
                // trace return value
                result.IsCompleted = true;
                _bdrUpdater.Progress = 0;
                result.ProgressRatio = _bdrUpdater.Progress;
                result.Message = "Failed";
                result.State = AsyncRemoteState.Fail;
                EventMngr.Response(_bdrUpdater.updateEvent, result);

                // set Reprogram state to fail
                _bdrUpdater.State = BDRUpdateState.Fail;
                HandleEnd(Context);
                return;
            }
            result.IsCompleted = false;
            // Progress 5 marks a successful erase; the block transfer then fills the range 5 to
            // 95, and HandleEnd reports 100 at the end.
            _bdrUpdater.Progress = 5;
            result.ProgressRatio = _bdrUpdater.Progress;
            result.Message = "Begin";
            result.State = AsyncRemoteState.Success;
            EventMngr.Response(_bdrUpdater.updateEvent, result);
            // The state must be STATE_WRITE_DATA before the first block goes out, because the
            // device's MSG_FLASH_WRITE reply is handled only in that state.
            _bdrUpdater.State = BDRUpdateState.STATE_WRITE_DATA;
            (Context.Adapter as BDRAdapter).SendImage(ref _bdrUpdater);
            // From here on, each write reply or MSG_CUSTOMIZED_TIMEOUT is handled in
            // ProcessDeviceReprogram, where every resend is likewise paired with TimeoutStart and
            // every handled message with TimeoutStop.
            Context.TimeoutStart(150);
        }

        public void DoExit(Context Context)
        {
            if (Context == null) return;
            // Stopping the timer here keeps a pending wait from firing after the context has moved
            // to another state.
            Context.TimeoutStop();
        }

        public void DoStop(Context Context)
        {
            // Without an attached request there is no one to notify, so nothing is reported.
            if (bdrUpdater.updateEvent == null) return;
            DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();

            // trace return value
            result.IsCompleted = true;
            bdrUpdater.Progress = 0;
            result.ProgressRatio = bdrUpdater.Progress;
            // DoStop only reports; it neither changes the updater state nor calls HandleEnd.
            result.Message = "DeviceIsNotFound";
            result.State = AsyncRemoteState.Fail;
            EventMngr.Response(bdrUpdater.updateEvent, result);
        }

        public void ProcessMessage(object message, Context Context)
        {
            if (Context == null) return;
            StateMessage msg = message as StateMessage;
            if (msg == null) return;
            /// process CIU_PROGRAM_START_REQUEST
            if (msg.DeviceMessage == (int)BDR_MSG.MSG_DEVICE_REPROGRAM_BEGIN)
            {
                // A second reprogram request that arrives during a transfer is refused with a
                // completed Busy failure sent to that request's own event. The running transfer
                // continues, although its Progress field is set to 0 here.
                ProgramingEvent updateEvent = msg.Tag as ProgramingEvent;
                if (updateEvent != null)
                {
                    DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();

                    // trace return value
                    result.IsCompleted = true;
                    _bdrUpdater.Progress = 0;
                    result.ProgressRatio = _bdrUpdater.Progress;
                    result.Message = "Busy";
                    result.State = AsyncRemoteState.Fail;
                    EventMngr.Response(updateEvent, result);
                }
                // A begin message without a ProgramingEvent tag is dropped; in both cases the
                // message never reaches ProcessDeviceReprogram.
                return;
            }
            // All other messages, including device replies and timeouts, drive the transfer.
            ProcessDeviceReprogram(message, Context);
        }


        /*!
        * \brief
        * BDR Reprogram method process message.
        * 
        * \note
        * Reprogram Data Of Message Process State.
        * 
        */
        private void ProcessDeviceReprogram(object message, Context Context)
        {
            
            // The cast is not null-checked because ProcessMessage has already returned for
            // anything that is not a StateMessage.
            StateMessage msg = message as StateMessage;
            BDR_MSG recvMsg = (BDR_MSG)msg.DeviceMessage;

            PritatroIMPRESLogger.log.Info(string.Format("ProcessDeviceReprogram BDRDeviceReprogrammingState DeviceMessage : {0} ,_bdrUpdater.State : {1}"
                , (BDR_MSG)msg.DeviceMessage
                , _bdrUpdater.State));

            // Dispatch is by updater state first and by message second, so a reply that does not
            // match the current phase, such as MSG_FLASH_READ while writing, falls through both
            // switches and only HandleEnd runs.
            switch (_bdrUpdater.State)
            {
                case BDRUpdateState.STATE_WRITE_DATA:
                    switch (recvMsg)
                    {
                        case BDR_MSG.MSG_FLASH_WRITE:
                            {
                                Context.TimeoutStop();
                                // Maps the offset just past the taken block into 5..95. Example:
                                // with ImageLength 1024 and NextBlkAddress 256, 256*90/1024 + 5 =
                                // 22 + 5 = 27; at NextBlkAddress 1024 the result is 95. Integer
                                // division truncates, so small blocks can give the same value
                                // twice.
                                int progress = _bdrUpdater.NextBlkAddress * 90 / _bdrUpdater.ImageLength + 5;
                                // A report goes out only when the whole-number percentage changes,
                                // which keeps small blocks from flooding the requester.
                                if (progress != _bdrUpdater.Progress)
                                {
                                    // trace return value
                                    DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();
                                    result.IsCompleted = false;
                                    _bdrUpdater.Progress = progress;
                                    result.Message = "TransferImage";
                                    result.ProgressRatio = _bdrUpdater.Progress;
                                    EventMngr.Response(_bdrUpdater.updateEvent, result);
                                }

                                // Each written block is read back before the next one is sent;
                                // switching to STATE_READ_DATA makes the following MSG_FLASH_READ
                                // reply the one that is handled.
                                _bdrUpdater.State = BDRUpdateState.STATE_READ_DATA;
                                (Context.Adapter as BDRAdapter).ReadImage(ref _bdrUpdater);
                                Context.TimeoutStart(150);
                                break;
                            }
                        case BDR_MSG.MSG_CUSTOMIZED_TIMEOUT:
                            {
                                Context.TimeoutStop();
                                // Once three or more write attempts are counted, the transfer is
                                // marked Fail and HandleEnd reports it at the end of this method;
                                // the counter is only read here, never changed.
                                if (_bdrUpdater.writeAttempt >= 3) // refuse too mach resend
                                {
                                    _bdrUpdater.State = BDRUpdateState.Fail;
                                }
                                else
                                {
                                    (Context.Adapter as BDRAdapter).ResendImage(ref _bdrUpdater);
                                    // The same block goes out again with a fresh wait.
                                    Context.TimeoutStart(150);
                                }
                                break;
                            }
                    }
                    break;

                case BDRUpdateState.STATE_READ_DATA:
                    switch (recvMsg)
                    {
                        case BDR_MSG.MSG_FLASH_READ:
                            {
                                Context.TimeoutStop();
                                // The whole received buffer must equal the written block byte for
                                // byte, including its length, for the read-back to count as
                                // verified.
                                if (!this.ByteArraysEquals(msg.RecvBuffer.GetBytes(), _bdrUpdater.CurrentBlock))
                                {
                                    // A mismatch uses the same read limit as a timeout: reaching 3
                                    // fails the transfer, and the break leaves only the inner
                                    // switch, so HandleEnd still runs.
                                    if (_bdrUpdater.readAttempt >= 3)
                                    {
                                        _bdrUpdater.State = BDRUpdateState.Fail;
                                        break;
                                    }
                                    (Context.Adapter as BDRAdapter).RereadImage(ref _bdrUpdater);
                                    Context.TimeoutStart(150);
                                    break;
                                }
                                // HasMoreBlks compares NextBlkAddress with the image length. After
                                // the last verified block, the device is sent a reset and the
                                // state becomes End, which HandleEnd turns into the Finished
                                // report.
                                if (_bdrUpdater.HasMoreBlks)
                                {
                                    _bdrUpdater.State = BDRUpdateState.STATE_WRITE_DATA;
                                    (Context.Adapter as BDRAdapter).SendImage(ref _bdrUpdater);
                                    Context.TimeoutStart(150);
                                }
                                else
                                {
                                    (Context.Adapter as BDRAdapter).SendReset();
                                    _bdrUpdater.State = BDRUpdateState.End;
                                }
                                break;
                            }
                        case BDR_MSG.MSG_CUSTOMIZED_TIMEOUT:
                            {
                                Context.TimeoutStop();
                                // On a timeout in the read phase, the block is read again rather
                                // than rewritten, with the same limit of 3 read attempts.
                                if (_bdrUpdater.readAttempt >= 3)
                                {
                                    _bdrUpdater.State = BDRUpdateState.Fail;
                                }
                                else
                                {
                                    (Context.Adapter as BDRAdapter).RereadImage(ref _bdrUpdater);
                                    Context.TimeoutStart(150);
                                }
                                break;
                            }
                    }               
                    break;

                // These states accept no messages here; they reach HandleEnd unchanged, and it
                // acts only for Fail and End.
                case BDRUpdateState.STATE_ERASE_SECTOR:
                    break;

                case BDRUpdateState.STATE_RESET_POCKET:
                    break;

                case BDRUpdateState.Fail:
                    break;

                case BDRUpdateState.End:
                    break;
            }
            // HandleEnd runs after every message, so a Fail or End set above is reported and the
            // state switched within the same call.
            HandleEnd(Context);
        }

        /*!
        * \brief
        * Reprogram Completed or Exception Release Resource.
        * 
        * \note
        * Reprogram Data Of Message Process State End.
        * 
        */
        private void HandleEnd(Context c)
        {
            // On End the requester gets a completed Success with progress 100, and the context
            // moves to a new BDRDeviceAvailableState.
            if (_bdrUpdater.State == BDRUpdateState.End)
            {
                PritatroIMPRESLogger.log.Info("HandleEnd BDRDeviceReprogrammingState _bdrUpdater.State == BDRUpdateState.End");
                DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();

                // trace return value
                result.IsCompleted = true;
                _bdrUpdater.Progress = 100;
                result.ProgressRatio = _bdrUpdater.Progress;
                result.Message = "Finished";
                result.State = AsyncRemoteState.Success;
                EventMngr.Response(_bdrUpdater.updateEvent, result);
                

                BDRDeviceAvailableState state = new BDRDeviceAvailableState();
                c.SetState(state);
            }

            // The two checks are independent, but the updater holds one state value that SetState
            // does not change, so at most one of them reports per call; any other state does
            // nothing.
            if (_bdrUpdater.State == BDRUpdateState.Fail)
            {
                PritatroIMPRESLogger.log.Info("HandleEnd BDRDeviceReprogrammingState _bdrUpdater.State == BDRUpdateState.Fail");
                DefaultAsyncRemoteResult result = new DefaultAsyncRemoteResult();

                // trace return value
                result.IsCompleted = true;
                _bdrUpdater.Progress = 0;
                result.ProgressRatio = _bdrUpdater.Progress;
                result.Message = "Failed";
                result.State = AsyncRemoteState.Fail;
                EventMngr.Response(_bdrUpdater.updateEvent, result);
                BDRDeviceAvailableState state = new BDRDeviceAvailableState();
                c.SetState(state);
            }
        }

        /*!
        * \brief
        * Check The Byte Array If Are Equal.
        * 
        */
        private bool ByteArraysEquals(byte[] temp1, byte[] temp2)
        {
            // Arrays of different length are unequal without a scan; otherwise the first differing
            // byte ends the loop with false.
            if (temp1.Length != temp2.Length)
                return false;
            for (int i = 0; i < temp1.Length; i++)
            {
                if (temp1[i] != temp2[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
