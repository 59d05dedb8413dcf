using System.Collections.Generic;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    /// <summary>
    /// In-process event bus. The device side runs in the program's own process (the separate
    /// device service is stopped at start), so sites exchange messages through queues held here.
    /// </summary>
    public class AsyncRemoteEventImp : IAsyncRemoteEvent
    {
        private Dictionary<string, List<SitePoint>> Listeners = new Dictionary<string, List<SitePoint>>();
        private Dictionary<SitePoint, Queue<RemoteEventArgs>> Inbox = new Dictionary<SitePoint, Queue<RemoteEventArgs>>();

        public bool Register(SitePoint source, string EventId)
        {
            lock (Listeners)
            {
                List<SitePoint> sites = GetOrAdd(Listeners, EventId);
                // Registrations are refreshed periodically, so a site already listening is kept once.
                if (!sites.Contains(source))
                {
                    sites.Add(source);
                }
            }
            return true;
        }

        public bool Remove(SitePoint source, string EventId)
        {
            lock (Listeners)
            {
                List<SitePoint> sites;
                return Listeners.TryGetValue(EventId, out sites) && sites.Remove(source);
            }
        }

        /// <summary>
        /// Queues the event for every site registered for the id and returns how many.
        /// </summary>
        public int RaiseEvent(string EventId, RemoteEventArgs e)
        {
            List<SitePoint> sites;
            lock (Listeners)
            {
                if (!Listeners.TryGetValue(EventId, out sites))
                {
                    return 0;
                }
                sites = new List<SitePoint>(sites);
            }
            foreach (SitePoint site in sites)
            {
                Post(site, e);
            }
            return sites.Count;
        }

        /// <summary>
        /// Queues the reply for the site it is addressed to.
        /// </summary>
        public bool Response(string EventId, RemoteEventArgs e)
        {
            if (e == null || e.Event == null || e.Event.To == null)
            {
                return false;
            }
            Post(e.Event.To, e);
            return true;
        }

        /// <summary>
        /// The next message for the site, or null when there is none.
        /// </summary>
        public RemoteEventArgs Recieve(SitePoint source)
        {
            lock (Inbox)
            {
                Queue<RemoteEventArgs> queue;
                if (Inbox.TryGetValue(source, out queue) && queue.Count > 0)
                {
                    return queue.Dequeue();
                }
            }
            return null;
        }

        private void Post(SitePoint site, RemoteEventArgs e)
        {
            lock (Inbox)
            {
                GetOrAdd(Inbox, site).Enqueue(e);
            }
        }

        private static TValue GetOrAdd<TKey, TValue>(Dictionary<TKey, TValue> table, TKey key) where TValue : new()
        {
            TValue value;
            if (!table.TryGetValue(key, out value))
            {
                value = new TValue();
                table[key] = value;
            }
            return value;
        }
    }
}
