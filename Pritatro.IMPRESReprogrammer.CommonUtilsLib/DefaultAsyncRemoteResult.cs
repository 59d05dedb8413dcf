using System;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public class DefaultAsyncRemoteResult : IAsyncRemoteResult
    {
        public AsyncRemoteState State { get; set; }
        public string Message { get; set; }
        public bool IsCompleted { get; set; }
        public int ProgressRatio { get; set; }
        public Action<RemoteEventArgs> OnUpdate { get; set; }
        public Action<RemoteEventArgs> OnComplete { get; set; }
    }

    /// <summary>
    /// Wraps the handler that RemoteEventManager.Register keeps for an event type.
    /// </summary>
    public class DelegateReference<TEvent> : IDelegateReference where TEvent : RemoteEventBase
    {
        private readonly Action<TEvent> _action;

        public DelegateReference(Action<TEvent> action)
        {
            _action = action;
        }

        public Delegate Target
        {
            get { return _action; }
        }

        public void InvokeAction(RemoteEventBase e)
        {
            _action((TEvent)e);
        }
    }

    /// <summary>
    /// Caught by the receive loop as a recovery signal from the bus.
    /// </summary>
    [Serializable]
    public class GenericException<T> : Exception
    {
    }
}
