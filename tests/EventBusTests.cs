/*
 * Tests the round trip through the RemoteEventManager singleton. A handler registered for an event
 * type receives a raised event and answers with a progress reply and a final reply. Those replies
 * reach the caller's DefaultAsyncRemoteResult through OnUpdate and OnComplete. The assembly
 * attribute turns off parallel runs for all test classes, which share the manager and view model
 * singletons.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// The program registers ProgramingEvent itself (DeviceModel), so the bus is driven with an
    /// event type of the tests' own.
    /// </summary>
    [Serializable]
    public class BusTestEvent : ProgramingEvent
    {
        public BusTestEvent() : base(SitePointHelper.TheSite, SitePointHelper.AnySite)
        {
        }
    }

    public class EventBusTests
    {
        /// <summary>
        /// The same singleton instance that the program and the other tests use.
        /// </summary>
        private readonly RemoteEventManager Manager = RemoteEventManager.InstanceRemoteEventManager;

        [Fact]
        public void RaisedEventReachesHandlerAndRepliesReachCaller()
        {
            // Started off xunit's synchronization context, which would wait for the endless worker.
            Task.Run(() => Manager.Start()).Wait();
            BusTestEvent received = null;
            // Register returns true for the first handler of a type; this handler answers
            // synchronously with Response, then finishes with an AsyncResponse marked completed.
            Assert.True(Manager.Register<BusTestEvent>(new DelegateReference<BusTestEvent>(evt =>
            {
                received = evt;
                Manager.Response(evt, new DefaultAsyncRemoteResult { State = AsyncRemoteState.Success, Message = "Begin", ProgressRatio = 5 });
                Manager.AsyncResponse(evt, new DefaultAsyncRemoteResult { State = AsyncRemoteState.Success, Message = "Done", ProgressRatio = 100, IsCompleted = true }, null);
            })));
            try
            {
                // A second handler for the same type is refused while the first is registered.
                Assert.False(Manager.Register<BusTestEvent>(new DelegateReference<BusTestEvent>(evt => { })));

                var updates = new List<string>();
                var completed = new ManualResetEventSlim();
                RemoteEventArgs final = null;
                var result = new DefaultAsyncRemoteResult();
                // Updates may arrive on another thread, so the list is locked both when adding and
                // when reading.
                result.OnUpdate = e => { lock (updates) updates.Add(e.Result.Message + ":" + e.Result.ProgressRatio); };
                result.OnComplete = e => { final = e; completed.Set(); };
                var programEvent = new BusTestEvent { device = "BDR (COM1)" };

                // RaiseEvent returns before the replies arrive, so completion is awaited through
                // OnComplete for up to 15 seconds.
                Assert.True(Manager.RaiseEvent(programEvent, result));
                Assert.True(completed.Wait(TimeSpan.FromSeconds(15)));

                Assert.Equal("BDR (COM1)", received.device);
                Assert.Equal(AsyncRemoteState.Success, final.Result.State);
                // The result object passed to RaiseEvent takes on the final reply's fields.
                Assert.True(result.IsCompleted);
                Assert.Equal(100, result.ProgressRatio);
                Assert.Equal("Done", result.Message);
                // Both replies go through OnUpdate, and they need not all be delivered by the time
                // OnComplete fires, so the count is polled for up to five seconds.
                SpinWait.SpinUntil(() => { lock (updates) return updates.Count == 2; }, 5000);
                Assert.Contains("Begin:5", updates);
                Assert.Contains("Done:100", updates);

                // The session ended with the completed reply: a further reply is dropped.
                Assert.False(Manager.Response(programEvent, new DefaultAsyncRemoteResult { IsCompleted = true }));
            }
            finally
            {
                // Removing the registration in finally frees the type even when an assert fails;
                // Remove returns true for a registered type.
                Assert.True(Manager.Remove<BusTestEvent>());
            }
        }
    }
}
