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
        private ThreadSafeDictionary<SessionToken, IAsyncRemoteResult> ResultList =
            new ThreadSafeDictionary<SessionToken, IAsyncRemoteResult>();

        private AsyncResultManager()
        {
        }

        public static AsyncResultManager CreateInstance()
        {
            return _instanceAsyncResultManager;
        }

        public bool Add(SessionToken token, IAsyncRemoteResult result)
        {
            return ResultList.Add(token, result);
        }

        public bool Remove(SessionToken token)
        {
            return ResultList.Remove(token);
        }

        /// <summary>
        /// Returns null for an unknown token.
        /// </summary>
        public IAsyncRemoteResult TryGetValue(SessionToken token)
        {
            return ResultList.TryGetValue(token);
        }

        /// <summary>
        /// Drops the results whose session has expired. The tokens are the same objects that
        /// SessionManager holds and ages each tick (UpdateTTL runs first), so they are not aged a
        /// second time here: a token below zero was removed there on this or an earlier tick.
        /// </summary>
        public void Update()
        {
            foreach (SessionToken token in ResultList.AsEnumerable().Select(pair => pair.Key).Where(t => t.TTL < 0).ToList())
            {
                ResultList.Remove(token);
            }
        }
    }
}
