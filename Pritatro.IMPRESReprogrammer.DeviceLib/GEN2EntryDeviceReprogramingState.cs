/*
 * A state of the device state machine that runs a full firmware rewrite when it receives the
 * reprogram-prepare message. It moves the port from the normal serial connection to the adapter's
 * raw handle and runs each step only while the previous one succeeded. It then restores the port
 * and moves the context to the available state. The ProgramingEvent kept in updateEvent ties every
 * progress reply to the request that started it.
 */
using System;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Reprograms a GEN2E charger through its entry mode: the serial port is handed to the
    /// kernel32 calls of GEN2Adapter, which set the mode and baud rate, read the silicon
    /// signature, erase, program and verify the 512 KB Pocket image; then the port is opened
    /// again and the charger returns to its available state.
    /// </summary>
    internal class GEN2EntryDeviceReprogramingState : IState
    {
        private RemoteEventManager rEventMngr = RemoteEventManager.InstanceRemoteEventManager;
        /// <summary>
        /// Non-null only while a reprogram request is being handled; DoStop checks it to tell
        /// whether a caller still awaits a final reply.
        /// </summary>
        private ProgramingEvent updateEvent;

        public void DoEntry(Context Context)
        {
            PritatroIMPRESLogger.log.Info("DoEntry GEN2EntryDeviceReprogramingState for device " + Context.Adapter.DeviceName);
        }

        public void DoExit(Context Context)
        {
            PritatroIMPRESLogger.log.Info("DoExit GEN2EntryDeviceReprogramingState for device " + Context.Adapter.DeviceName);
        }

        public void DoStop(Context Context)
        {
            // With no request in flight there is nobody to answer, and Respond would otherwise
            // reply to a null event.
            if (updateEvent == null)
                return;
            Respond(true, AsyncRemoteState.Fail, "DeviceIsNotFound", 0);
        }

        public void ProcessMessage(object message, Context Context)
        {
            StateMessage msg = message as StateMessage;
            // Any other message, or a missing context, is ignored and the state stays as it is.
            if (Context == null || msg == null || msg.DeviceMessage != (int)GEN2_MSG.MSG_DEVICE_REPROGRAM_PREPARE)
                return;
            updateEvent = msg.Tag as ProgramingEvent;
            if (updateEvent == null)
                return;
            GEN2Adapter adapter = (GEN2Adapter)Context.Adapter;
            // Set for the whole sequence and cleared only after the final reply.
            Context.IsUpgradeInProgress = true;
            Respond(false, AsyncRemoteState.Success, "Begin", 0);

            // The serial port is closed while the entry calls hold the line.
            adapter.Close();
            // The && chain stops at the first failing step, so a port that fails to open never
            // gets a mode change; progress then climbs 10, 30, 70 and 100 as erase, program and
            // verify follow.
            bool status = adapter.PortOpen() && adapter.SetReprogrammingMode() && adapter.SetBaudRate() && adapter.SiliconSignature();
            if (status)
            {
                Respond(false, AsyncRemoteState.Success, "Begin", 10);
                status = adapter.Erase();
            }
            if (status)
            {
                Respond(false, AsyncRemoteState.Success, "TransferPocketImage", 30);
                status = adapter.Program(updateEvent.pocketImage);
            }
            if (status)
            {
                Respond(false, AsyncRemoteState.Success, "TransferPocketImage", 70);
                status = adapter.Verify(updateEvent.pocketImage);
            }
            // Reached whether or not the steps succeeded, so the raw handle is released and the
            // normal port reopened even after a failure, before the result is reported.
            adapter.CloseHandle();
            adapter.Open();
            PritatroIMPRESLogger.log.Info("GEN2EntryDeviceReprogramingState result " + status + " for device " + adapter.DeviceName);

            if (status)
                Respond(true, AsyncRemoteState.Success, "Complete", 100);
            else
                Respond(true, AsyncRemoteState.Fail, "ReprogrammingError", 0);
            // Cleared only after the final reply, which needs it, and before the state change, so
            // a later DoStop on this instance sends nothing.
            updateEvent = null;
            Context.IsUpgradeInProgress = false;
            GEN2DeviceAvailableState availableState = new GEN2DeviceAvailableState();
            availableState.IsSendDeviceInfoMessage = true;
            Context.SetState(availableState);
        }

        /// <summary>
        /// Every reply goes to the event that started the request; isCompleted true marks the last
        /// reply, and progress is a percentage from 0 to 100.
        /// </summary>
        private void Respond(bool isCompleted, AsyncRemoteState state, string message, int progress)
        {
            rEventMngr.Response(updateEvent, new DefaultAsyncRemoteResult
            {
                IsCompleted = isCompleted,
                State = state,
                Message = message,
                ProgressRatio = progress
            });
        }
    }
}
