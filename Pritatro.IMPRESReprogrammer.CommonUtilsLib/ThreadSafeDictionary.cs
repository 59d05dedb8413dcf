/*
 * A Dictionary wrapper whose every member takes a lock on the inner dictionary. Add refuses an
 * existing key instead of overwriting it, and reads return default(TValue) for a missing key
 * instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public class ThreadSafeDictionary<TKey, TValue>
    {
        private Dictionary<TKey, TValue> List = new Dictionary<TKey, TValue>();

        public ThreadSafeDictionary()
        {
        }

        /// <summary>
        /// Adding an existing key returns false and keeps the old value.
        /// </summary>
        public bool Add(TKey key, TValue val)
        {
            lock (List)
            {
                if (List.ContainsKey(key))
                {
                    return false;
                }
                List[key] = val;
            }
            return true;
        }

        public bool Remove(TKey key)
        {
            lock (List)
            {
                if (!List.ContainsKey(key))
                {
                    return false;
                }
                List.Remove(key);
            }
            return true;
        }

        public TValue TryGetValue(TKey key)
        {
            lock (List)
            {
                if (List.ContainsKey(key))
                {
                    return List[key];
                }
            }
            // A missing key gives default(TValue), which is null for reference types, so a stored
            // null and a missing key look the same.
            return default(TValue);
        }

        public IEnumerable<KeyValuePair<TKey, TValue>> AsEnumerable()
        {
            lock (List)
            {
                // A copy taken under the lock, so iterating it is safe while others change the
                // dictionary.
                return List.ToList();
            }
        }

        public bool ContainKey(TKey key)
        {
            lock (List)
            {
                return List.ContainsKey(key);
            }
        }
    }
}
