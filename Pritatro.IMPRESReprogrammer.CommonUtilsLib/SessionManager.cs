/*
 * One process-wide table of open sessions that maps each event token to its event. It is created
 * in the static constructor and returned by CreateInstance, and every method locks the dictionary.
 * The event manager adds entries on raise and receive, refreshes tokens on each message, and calls
 * UpdateTTL on every timer tick to drop sessions that went quiet.
 */
using System.Collections.Generic;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public class SessionManager
    {
        private static SessionManager _instanceSessionManager;
        private Dictionary<SessionToken, RemoteEventBase> SessionList =
            new Dictionary<SessionToken, RemoteEventBase>();

        private SessionManager()
        {
        }

        static SessionManager()
        {
            _instanceSessionManager = new SessionManager();
        }

        /// <summary>
        /// CreateInstance
        /// </summary>
        /// <returns></returns>
        public static SessionManager CreateInstance()
        {
            return _instanceSessionManager;
        }

        /// <summary>
        /// Add
        /// </summary>
        /// <param name="token"></param>
        /// <param name="evt"></param>
        /// <returns></returns>
        public bool Add(SessionToken token, RemoteEventBase evt)
        {
            lock (SessionList)
            {
                // An existing token is never replaced; the second Add returns false and the first
                // event stays.
                if (SessionList.ContainsKey(token))
                {
                    return false;
                }
                SessionList[token] = evt;
            }
            return true;
        }

        /// <summary>
        /// Remove
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool Remove(SessionToken token)
        {
            lock (SessionList)
            {
                if (!SessionList.ContainsKey(token))
                {
                    return false;
                }
                SessionList.Remove(token);
            }
            return true;
        }

        /// <summary>
        /// Try Get Token
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public RemoteEventBase TryGetToken(SessionToken token)
        {
            lock (SessionList)
            {
                if (SessionList.ContainsKey(token))
                {
                    return SessionList[token];
                }
            }
            return null;
        }

        /// <summary>
        /// Update Ttl
        /// </summary>
        public void UpdateTTL()
        {
            lock (SessionList)
            {
                LinkedList<SessionToken> timeout = new LinkedList<SessionToken>();
                foreach (KeyValuePair<SessionToken, RemoteEventBase> pair in SessionList)
                {
                    // The check runs before the decrement, so a token with TTL 2 goes 2→1→0 over
                    // two calls and is removed on the third, when it reads 0.
                    if (pair.Key.TTL < 1)
                    {
                        timeout.AddLast(pair.Key);
                    }
                    pair.Key.TTL--;
                }
                // Tokens that timed out are collected first and removed after the loop, because
                // removing entries while enumerating the dictionary would throw.
                if (timeout.Count > 0)
                {
                    foreach (SessionToken token in timeout)
                    {
                        SessionList.Remove(token);
                    }
                    timeout.Clear();
                }
            }
        }
    }
}
