using System.Collections.Generic;
using System.Linq;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    /// <summary>
    /// One instance per process. Maps each session token to the caller's result object, so that
    /// replies can be copied into it.
    /// </summary>
    public class AsyncResultManager
    {
        private static AsyncResultManager _instanceAsyncResultManager = new AsyncResultManager();
        private Dictionary<SessionToken, IAsyncRemoteResult> ResultList =
            new Dictionary<SessionToken, IAsyncRemoteResult>();

        private AsyncResultManager()
        {
        }

        public static AsyncResultManager CreateInstance()
        {
            return _instanceAsyncResultManager;
        }

        public bool Add(SessionToken token, IAsyncRemoteResult result)
        {
            lock (ResultList)
            {
                if (ResultList.ContainsKey(token))
                {
                    return false;
                }
                ResultList[token] = result;
            }
            return true;
        }

        public bool Remove(SessionToken token)
        {
            lock (ResultList)
            {
                return ResultList.Remove(token);
            }
        }

        /// <summary>
        /// Returns null for an unknown token.
        /// </summary>
        public IAsyncRemoteResult TryGetValue(SessionToken token)
        {
            lock (ResultList)
            {
                IAsyncRemoteResult result;
                return ResultList.TryGetValue(token, out result) ? result : null;
            }
        }

        /// <summary>
        /// Drops the results whose session has expired. The tokens are the same objects that
        /// SessionManager holds and ages each tick (UpdateTTL runs first), so they are not aged a
        /// second time here: a token below zero was removed there on this or an earlier tick.
        /// </summary>
        public void Update()
        {
            lock (ResultList)
            {
                foreach (SessionToken token in ResultList.Keys.Where(t => t.TTL < 0).ToList())
                {
                    ResultList.Remove(token);
                }
            }
        }
    }
}
