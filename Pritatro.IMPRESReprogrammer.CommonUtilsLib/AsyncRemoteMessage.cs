using System;
using System.Linq;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    /// <summary> 
    /// RemoteAction
    /// </summary>
    /// <param name="e">RemoteEventArgs</param>
    public delegate void RemoteAction(RemoteEventArgs e);

    /// <summary>
    /// IDelegateReference
    /// </summary>
    public interface IDelegateReference
    {
        Delegate Target { get; }
        void InvokeAction(RemoteEventBase e);
    }

    /// <summary>
    /// AsyncRemoteState
    /// </summary>
    public enum AsyncRemoteState
    {
        Success,    // 成功
        Fail,       // 失败
        Exception,  // 异常
    }

    /// <summary>
    /// AsyncRemoteResult
    /// </summary>
    public interface IAsyncRemoteResult
    {
        /// <summary>
        /// State
        /// </summary>
        AsyncRemoteState State { get; set; }


        /// <summary>
        /// Message
        /// </summary>
        string Message { get; set; }


        /// <summary>
        /// IsCompleted
        /// </summary>
        bool IsCompleted { get; set; }


        /// <summary>
        /// ProgressRatio
        /// </summary>
        int ProgressRatio { get; set; }


        /// <summary>
        /// 進捗イベント
        /// </summary>
        Action<RemoteEventArgs> OnUpdate { get; set; }


        /// <summary>
        /// 完了イベント
        /// </summary>
        Action<RemoteEventArgs> OnComplete { get; set; }
    }

    /// <summary>
    /// Must stay serializable. AsyncResponse copies events through BinaryFormatter, so derived
    /// event types must be serializable too.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class RemoteEventBase
    {
        private SessionToken _token = new SessionToken();

        #region Constructor

        /// <summary>
        /// RemoteEvent
        /// </summary>
        public RemoteEventBase(SitePoint from, SitePoint to)
        {
            this.From = from;
            this.To = to;
        }
        #endregion

        #region Property

        /// <summary>
        /// Token
        /// </summary>
        public SessionToken Token
        {
            // The token is created with the event and cannot be replaced. The manager keys
            // sessions on it.
            get { return _token; }
        }

        /// <summary>
        /// From
        /// </summary>
        public SitePoint From { get; set; }

        /// <summary>
        /// To
        /// </summary>
        public SitePoint To { get; set; }

        /// <summary>
        /// RefCount
        /// </summary>
        public int RefCount { get; set; }
        #endregion
    }

    /// <summary>
    /// A null Result marks an incoming request and a set Result marks a reply. The receive loop
    /// dispatches on this.
    /// </summary>
    public class RemoteEventArgs
    {
        #region Property

        /// <summary>
        /// 実行結果情報
        /// </summary>
        public IAsyncRemoteResult Result { get; set; }


        /// <summary>
        /// イベント情報
        /// </summary>
        public RemoteEventBase Event { get; set; }


        /// <summary>
        /// Scope情報
        /// </summary>
        public SessionToken SessionId { get; set; }
        #endregion
    }
}
