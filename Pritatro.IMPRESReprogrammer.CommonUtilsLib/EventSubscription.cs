using System.Collections.Generic;
using System.Linq;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    /// <summary>
    /// One instance per process. Holds at most one handler per event id; Register refuses an id
    /// that is already held.
    /// </summary>
    public class EventSubscription
    {
        private static EventSubscription _instanceEventSubscription = new EventSubscription();
        private ThreadSafeDictionary<string, IDelegateReference> ActionList =
            new ThreadSafeDictionary<string, IDelegateReference>();

        private EventSubscription()
        {
        }

        public static EventSubscription CreateInstance()
        {
            return _instanceEventSubscription;
        }

        public bool Register(string eventId, IDelegateReference action)
        {
            return ActionList.Add(eventId, action);
        }

        public bool Remove(string eventId)
        {
            return ActionList.Remove(eventId);
        }

        public bool IsRegistered(string eventId)
        {
            return ActionList.ContainKey(eventId);
        }

        /// <summary>
        /// Returns null for an id with no handler.
        /// </summary>
        public IDelegateReference TryGetAction(string eventId)
        {
            return ActionList.TryGetValue(eventId);
        }

        /// <summary>
        /// Returns null when nothing is registered.
        /// </summary>
        public string FirstEvent()
        {
            return GetEventIds().FirstOrDefault();
        }

        /// <summary>
        /// A copy of the ids, so callers may register or remove while they walk it.
        /// </summary>
        public List<string> GetEventIds()
        {
            return ActionList.AsEnumerable().Select(pair => pair.Key).ToList();
        }
    }
}
