using System.Collections.Generic;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public enum PriorityLevel
    {
        Normal,
    }

    /// <summary>
    /// A queue per priority level. Dequeue takes the oldest item of the highest level, or the
    /// default value when the queue is empty. Safe to use from several threads at once.
    /// </summary>
    public class PriorityQueue<TPriority, TValue>
    {
        private SortedDictionary<TPriority, Queue<TValue>> Queues =
            new SortedDictionary<TPriority, Queue<TValue>>(Comparer<TPriority>.Create((a, b) => Comparer<TPriority>.Default.Compare(b, a)));

        public void Enqueue(TPriority level, TValue item)
        {
            lock (Queues)
            {
                Queue<TValue> queue;
                if (!Queues.TryGetValue(level, out queue))
                {
                    queue = new Queue<TValue>();
                    Queues[level] = queue;
                }
                queue.Enqueue(item);
            }
        }

        public TValue Dequeue()
        {
            lock (Queues)
            {
                foreach (Queue<TValue> queue in Queues.Values)
                {
                    if (queue.Count > 0)
                    {
                        return queue.Dequeue();
                    }
                }
            }
            return default(TValue);
        }
    }
}
