/*
 * Routes typed events between sites through one shared transport. An event type is identified by a
 * SHA-1 of its assembly-qualified name, local handlers live in EventSubscription, open exchanges
 * live in SessionManager keyed by the event's token, and the caller's result object lives in
 * AsyncResultManager. RaiseEvent sends an event and records how many receivers got it, and
 * Response sends a reply back to the site that raised it. Start launches a background loop that
 * polls Recieve, hands new events to their handler and folds replies into the stored result. A
 * 20-minute timer re-registers with the server and ages sessions, and after Stop ends the loop
 * every registration is withdrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Timers;
using System.Runtime.Serialization.Formatters.Binary;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    /// <summary>
    /// Turns text or a type into the id string that both sides of the transport use to name an
    /// event.
    /// </summary>
    public sealed class SHACreater
    {
        public static string Compute(string data)
        {
            using (var sha = new System.Security.Cryptography.SHA1CryptoServiceProvider())
            {
                // BitConverter.ToString gives uppercase hex pairs joined by hyphens, so the
                // 20-byte SHA-1 hash becomes a 59-character id.
                return BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.Default.GetBytes(data)));
            }
        }

        /// <summary>
        /// The hash covers the assembly-qualified name, so the same class name in another
        /// namespace, assembly or assembly version gives a different id; sender and receiver must
        /// share the exact type.
        /// </summary>
        public static string Compute(Type t)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(t.AssemblyQualifiedName);
            return Compute(sb.ToString());
        }
    }

    public sealed class RemoteEventManager
    {
        #region static method

        /// <summary>
        /// Created on first read of InstanceRemoteEventManager and reused after that.
        /// </summary>
        private static RemoteEventManager _instanceRemoteEventManager = null;
        /// <summary>
        /// Every network call in this class goes through this one transport.
        /// </summary>
        private static AsyncRemoteEventImp AsyncRemoteEvent = new AsyncRemoteEventImp();

        #endregion

        #region field member

        /// <summary>
        /// Run sets it and Stop clears it; the receive loop keeps going only while it is true.
        /// </summary>
        private bool IsRunning = false;
        /// <summary>
        /// Counted in timer ticks. UpdateTTL checks each token and then lowers it by one, so a
        /// token set to 2 survives two 20-minute ticks and is dropped on the third, unless a
        /// message in between sets it back to 2.
        /// </summary>
        private int SessionTTL = 2;
        /// <summary>
        /// Run starts it, and AutoReset keeps it firing every 20 minutes.
        /// </summary>
        private System.Timers.Timer EventRegisterTimer = new System.Timers.Timer();
        private EventSubscription Subscriber = EventSubscription.CreateInstance();
        private SessionManager SessionMngr = SessionManager.CreateInstance();
        private AsyncResultManager ResultMngr = AsyncResultManager.CreateInstance();

        /// <summary>
        /// Set after a failed receive, so that the next successful receive registers all events
        /// again and raises OnRecovered.
        /// </summary>
        private bool isNetException = false;
        #endregion

        #region ctor

        private RemoteEventManager()
        {
        }

        #endregion

        #region property

        /// <summary>
        /// インスタンス
        /// </summary>
        public static RemoteEventManager InstanceRemoteEventManager
        {
            get
            {
                if (_instanceRemoteEventManager == null)
                {
                    _instanceRemoteEventManager = new RemoteEventManager();
                }
                return _instanceRemoteEventManager;
            }
        }
        #endregion

        #region public method

        /// <summary>
        /// イベント登録
        /// </summary>
        public bool Register<TEvent>(IDelegateReference actionReference) where TEvent : RemoteEventBase
        {
            if (actionReference == null)
            {
                return false;
            }
            // The local check comes first, so a second handler for the same event type is refused
            // without a server call.
            string EventId = SHACreater.Compute(typeof(TEvent));
            if (Subscriber.IsRegistered(EventId)) return false;
            try
            {
                // The server registration comes before the local add. If it throws, nothing is
                // stored locally and the caller gets false.
                AsyncRemoteEvent.Register(SitePointHelper.TheSite, EventId);
            }
            catch
            {
                return false;
            }
            return Subscriber.Register(EventId, actionReference);
        }

        /// <summary>
        /// イベント登録削除
        /// </summary>
        public bool Remove<TEvent>() where TEvent : RemoteEventBase
        {
            string EventId = SHACreater.Compute(typeof(TEvent));
            if (!Subscriber.IsRegistered(EventId))
            {
                return false;
            }
            try
            {
                // The server is asked first. If that throws, the local handler stays and false is
                // returned.
                AsyncRemoteEvent.Remove(SitePointHelper.TheSite, EventId);
            }
            catch
            {
                return false;
            }
            return Subscriber.Remove(EventId);
        }

        /// <summary>
        /// イベントへの応答
        /// </summary>
        public bool Response<TEvent>(TEvent evt, IAsyncRemoteResult result) where TEvent : RemoteEventBase
        {
            if (evt == null || result == null)
            {
                return false;
            }

            // An answer refreshes the session's lifetime. Only an event whose token Run stored on
            // receipt can be answered; an unknown or expired token gives false.
            evt.Token.TTL = SessionTTL;
            RemoteEventBase basedEvt = SessionMngr.TryGetToken(evt.Token);
            if (basedEvt == null)
            {
                return false;
            }
            bool isSucceeded = false;
            try
            {
                lock (evt)
                {
                    // From and To are swapped for the send so the reply goes from this site back
                    // to the raiser. Afterwards evt gets the stored event's From and To, and the
                    // lock keeps other users of evt from seeing the swapped values.
                    SitePoint src = basedEvt.From;
                    SitePoint dst = basedEvt.To;
                    evt.To = basedEvt.From;
                    evt.From = SitePointHelper.TheSite;
                    // SessionId is the stored token, which the raiser uses to match this reply to
                    // its open session.
                    RemoteEventArgs args = new RemoteEventArgs
                    {
                        Result = result,
                        Event = evt,
                        SessionId = basedEvt.Token
                    };

                    string EventId = SHACreater.Compute(typeof(TEvent));
                    try
                    {
                        isSucceeded = AsyncRemoteEvent.Response(EventId, args);
                    }
                    catch
                    {
                        isSucceeded = false;
                    }

                    // At this point evt.From is this site, so the entry is removed only when the
                    // raiser was another site. A site that answers its own event leaves the entry
                    // for Run's reply handling.
                    if (result.IsCompleted && evt.From != evt.To)
                    {
                        SessionMngr.Remove(basedEvt.Token);
                    }

                    evt.To = dst;
                    evt.From = src;
                }
            }
            catch
            {
                return false;
            }
            return isSucceeded;
        }

        /// <summary>
        /// Raise event
        /// </summary>
        public bool RaiseEvent<TEvent>(TEvent evt, IAsyncRemoteResult result) where TEvent : RemoteEventBase
        {
            if (evt == null || result == null)
            {
                return false;
            }
            string id = SHACreater.Compute(typeof(TEvent));
            RemoteEventBase basedEvt = evt;
            if (basedEvt == null)
            {
                return false;
            }
            try
            {
                // A token that is already in the session list marks this event as already open, so
                // it is not sent again.
                if (SessionMngr.TryGetToken(basedEvt.Token) != null)
                {
                    return false;
                }

                // A null Result makes receivers treat the message as a new event and not as a
                // reply.
                var evtArgs = new RemoteEventArgs
                {
                    Result = null,
                    Event = basedEvt,
                    SessionId = basedEvt.Token
                };

                // count is the number of receivers, and RefCount starts there. With 3 receivers,
                // the session is dropped after the third completed reply. With 0, nothing is
                // stored, yet true is still returned.
                int count = AsyncRemoteEvent.RaiseEvent(id, evtArgs);
                if (count > 0)
                {
                    basedEvt.RefCount = count;
                    basedEvt.Token.TTL = SessionTTL;
                    SessionMngr.Add(basedEvt.Token, basedEvt);
                    ResultMngr.Add(evtArgs.SessionId, result);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stop
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                IsRunning = false;
                // Detaching the handler stops timer ticks from reaching this instance. The receive
                // loop exits only after its current Recieve returns.
                EventRegisterTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.Elapsed);
                EventRegisterTimer.Stop();
            }
        }

        /// <summary>
        /// Start
        /// </summary>
        public void Start()
        {
            // Run blocks in its loop, so it runs on a worker thread. Calling Start again while
            // running starts a worker that returns at once.
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += new DoWorkEventHandler(this.Run);
            bgWorker.RunWorkerAsync();
        }

        private void Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick re-registers one event, ages every session by one step and lets the result
            // store update.
            RefreshEventsOnServer();
            SessionMngr.UpdateTTL();
            ResultMngr.Update();
        }

        private void Run(object sender, DoWorkEventArgs ee)
        {
            if (IsRunning) return;
            IsRunning = true;

            // 1000*60*20 = 1,200,000 ms, which is 20 minutes.
            EventRegisterTimer.Interval = 1000*60*20;
            EventRegisterTimer.AutoReset = true;
            EventRegisterTimer.Elapsed += new ElapsedEventHandler(this.Elapsed);
            EventRegisterTimer.Start();

            RemoteEventArgs e = null;

            while (IsRunning)
            {
                try
                {
                    e = AsyncRemoteEvent.Recieve(SitePointHelper.TheSite);

                    // Recovery after an earlier failure: every event is registered again before
                    // the message is handled. If that throws, the general handler below waits 10 s
                    // and sets the flag again.
                    if (isNetException) // is network exception
                    {
                        RefreshEvents();
                        isNetException = false;
                        if (OnRecovered != null)
                        {
                            // Handlers run on a pool thread so they cannot hold up the loop.
                            new Action(OnRecoverImpl).BeginInvoke(null, null);
                        }
                    }
                }
                catch (GenericException<int>)
                {
                    // This exception type is treated as a recovery. Events are re-registered at
                    // once, with no wait, and no message is handled. If that fails, the next
                    // successful receive tries again.
                    try
                    {
                        RefreshEvents();
                    }
                    catch
                    {
                        isNetException = true;
                        continue;
                    }
                    isNetException = false;
                    if (OnRecovered != null)
                    {
                        new Action(OnRecoverImpl).BeginInvoke(null, null);
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other failure: the message is dropped, OnException is raised on a pool
                    // thread, and the loop waits 10 seconds and marks the link for recovery.
                    e = null;
                    if (OnException != null)
                    {
                        try
                        {
                            new Action<Exception>(OnExceptionImpl).BeginInvoke(ex, null, null);
                        }
                        catch
                        {
                        }
                    }
                    Thread.Sleep(1000*10);
                    isNetException = true;
                    continue;
                }

                if (e == null)
                {
                    // Nothing arrived, so the loop waits one second before it polls again.
                    Thread.Sleep(1000);
                }
                else if (e.Result != null)
                {
                    // A reply to an event this site raised. Each completed reply lowers the
                    // receiver count: from RefCount 2, the first completed reply leaves 1, and the
                    // second brings it to 0 and removes the session.
                    RemoteEventBase evt = SessionMngr.TryGetToken(e.SessionId);
                    if (evt != null)
                    {
                        evt.Token.TTL = SessionTTL;
                        if (e.Result.IsCompleted)
                        {
                            evt.RefCount--;
                        }
                        if (evt.RefCount < 1)
                        {
                            SessionMngr.Remove(e.SessionId);
                        }

                        // The caller's single result object is overwritten with each reply, so
                        // with several receivers it shows whichever reply came last.
                        IAsyncRemoteResult result = ResultMngr.TryGetValue(e.SessionId);
                        if (result != null)
                        {
                            result.ProgressRatio = e.Result.ProgressRatio;
                            result.State = e.Result.State;
                            result.Message = e.Result.Message;
                            result.IsCompleted = e.Result.IsCompleted;
                            if (result.OnUpdate != null)
                            {
                                try
                                {
                                    result.OnUpdate.BeginInvoke(e, null, null);
                                }
                                catch
                                {
                                    
                                }
                            }
                            if (result.IsCompleted)
                            {
                                // The stored result is kept until the last receiver completes, so
                                // later replies still find it. OnComplete fires for every
                                // completed reply, not just the last.
                                if (evt.RefCount < 1)
                                {
                                    ResultMngr.Remove(e.SessionId);
                                }
                                try
                                {
                                    result.OnComplete.BeginInvoke(e, null, null);
                                }
                                catch
                                {
                                    
                                }
                            }
                        }
                    }
                }
                else if (e.Event != null)
                {
                    // A new event from another site. Its session is stored so that Response can
                    // find it later, keyed by the incoming token.
                    string eventId = SHACreater.Compute(e.Event.GetType());
                    e.SessionId.TTL = SessionTTL;

                    SessionMngr.Add(e.SessionId, e.Event);

                    IDelegateReference act = Subscriber.TryGetAction(eventId);
                    if (act != null)
                    {
                        try
                        {
                            // The handler runs on this loop's thread, so a slow handler delays
                            // every later message. Its exceptions are swallowed so the loop goes
                            // on.
                            act.InvokeAction(e.Event);
                        }
                        catch
                        {
                        }
                    }
                }
            }


            // After Stop, registrations are withdrawn one at a time. Each id is removed locally
            // even if the server call fails, so the loop ends once the list is empty.
            string EventId = Subscriber.FirstEvent();
            while (!String.IsNullOrEmpty(EventId))
            {
                try
                {
                    AsyncRemoteEvent.Remove(SitePointHelper.TheSite, EventId);
                }
                catch
                {
                }
                Subscriber.Remove(EventId);
                EventId = Subscriber.FirstEvent();
            }
        }

        /// <summary>
        /// Refresh event only from server side 
        /// for server side refresh events and clean redundant events.
        /// </summary>
        private void RefreshEventsOnServer()
        {
            // Refresh only a event on one time.
            string EventId = Subscriber.FirstEvent();
            try
            {
                // FirstEvent is null or empty when nothing is registered. Server errors are
                // ignored until the next tick.
                if (!String.IsNullOrEmpty(EventId))
                {
                    AsyncRemoteEvent.Register(SitePointHelper.TheSite, EventId);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Refresh event
        /// </summary>
        private void RefreshEvents()
        {
            // Unlike the timer refresh, a server error here is not caught. It reaches the caller,
            // which is how Run learns that recovery failed.
            foreach (string EventId in Subscriber.GetEventIds())
            {
                AsyncRemoteEvent.Register(SitePointHelper.TheSite, EventId);
            }
        }

        #endregion

        #region Asynchronous method

        private delegate bool RegisterDelegate<TEvent>(IDelegateReference actionRef);

        private delegate bool RemoveDelegate<TEvent>();

        private delegate bool ResponseDelegate<TEvent>(TEvent evt, IAsyncRemoteResult result);

        private delegate bool RaiseEventDelegate<TEvent>(TEvent evt, IAsyncRemoteResult result);


        public IAsyncResult AsyncRegister<TEvent>(IDelegateReference actionRef, object asyncState) where TEvent : RemoteEventBase
        {
            // Each Async method runs its synchronous form on a pool thread through delegate
            // BeginInvoke, with no callback. The returned IAsyncResult carries asyncState.
            return new RegisterDelegate<TEvent>(this.Register<TEvent>).BeginInvoke(actionRef, null, asyncState);
        }

        public IAsyncResult AsyncRemove<TEvent>(object asyncState) where TEvent : RemoteEventBase
        {
            return new RemoveDelegate<TEvent>(this.Remove<TEvent>).BeginInvoke(null, asyncState);
        }

        public IAsyncResult AsyncResponse<TEvent>(TEvent evt, IAsyncRemoteResult result, object asyncState = null) where TEvent : RemoteEventBase
        {
            TEvent newEvt;
            // Response gets a serialized copy, so its From/To swap changes the copy and not the
            // caller's object. The lock stops the copy from being taken while another Response is
            // in the middle of swapping the same object. A null copy returns null and nothing is
            // sent.
            lock (evt)
            {
                newEvt = Serializer.Deserialize<TEvent>(Serializer.Serialize(evt));
                if (newEvt == null)
                {
                    return null;
                }
            }
            return new ResponseDelegate<TEvent>(this.Response<TEvent>).BeginInvoke(newEvt, result, null, asyncState);
        }

        public IAsyncResult AsyncRaiseEvent<TEvent>(TEvent evt, IAsyncRemoteResult result, object asyncState) where TEvent : RemoteEventBase
        {
            return new RaiseEventDelegate<TEvent>(this.RaiseEvent<TEvent>).BeginInvoke(evt, result, null, asyncState);
        }
        #endregion

        #region event

        /// <summary>
        /// These are plain delegate fields, not events. Each is checked for null when needed and
        /// called on a pool thread through the Impl methods below.
        /// </summary>
        public Action<Exception> OnException;

        public Action OnRecovered;

        void OnRecoverImpl()
        {
            OnRecovered();
        }
        void OnExceptionImpl(Exception ex)
        {
            OnException(ex);
        }
        #endregion
    }
}
