/*
 * Keeps one shared table of event handlers keyed by objects, reached through GetInstance, which
 * creates the instance under a lock on its first call. The constructor seeds the table with
 * DeviceVersionKey, and RealTimeDeviceEventHandler adds handlers to that entry or removes them
 * under the same lock. Fire looks up a key and calls each handler in its invocation list
 * separately, so an exception is written to Trace and later handlers still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public class EventSet
    {
        /// <summary>
        /// Null until the first GetInstance call creates it.
        /// </summary>
        private static EventSet Instance = null;

        private Dictionary<Object, Delegate> EventTable;
        private static readonly object LockObject = new object();

        public static readonly object DeviceVersionKey = new object();
        private EventSet()
        {
            EventTable = new Dictionary<object, Delegate>();
            // The null entry lets the add accessor read the key through the indexer, and combining
            // null with a delegate yields that delegate.
            EventTable.Add(EventSet.DeviceVersionKey, null);
        }

        public event EventHandler<DetectedDeviceArgs> RealTimeDeviceEventHandler
        {
            add
            {
                lock (LockObject)
                {
                   EventTable[EventSet.DeviceVersionKey] = (EventHandler<DetectedDeviceArgs>)EventTable[EventSet.DeviceVersionKey] + value;
               }
            }
            remove
            {
                lock (LockObject)
                {
                    // Removing the last handler leaves null here, which Fire treats as having no
                    // subscribers.
                    EventTable[EventSet.DeviceVersionKey] = (EventHandler<DetectedDeviceArgs>)EventTable[EventSet.DeviceVersionKey] - value;
                }
            }
        }

        public static EventSet GetInstance()
        {
            lock (LockObject)
            {
                if (Instance == null)
                {
                    Instance = new EventSet();
                }
            }

            return Instance;
        }

        public virtual void Fire(Object eventKey, Object sender, EventArgs e)
        {
            // A key never added throws KeyNotFoundException, and only DeviceVersionKey is added.
            Delegate del = this.EventTable[eventKey];
            if (del != null)
            {
                foreach (Delegate handler in del.GetInvocationList())
                {
                    try
                    {
                        // Handlers with a null Target, such as static methods, are skipped.
                        if (handler.Target != null)
                            handler.DynamicInvoke(new object[] { sender, e });
                    }
                    catch (System.MemberAccessException ex)
                    {
                        Trace.WriteLine(String.Format("{0}\n\n{1}", ex.Message, ex.StackTrace));
                    }
                    catch (System.Reflection.TargetException ex)
                    {
                        Trace.WriteLine(String.Format("{0}\n\n{1}", ex.Message, ex.StackTrace));
                    }
                    catch (System.Reflection.TargetInvocationException ex)
                    {
                        Trace.WriteLine(String.Format("{0}\n\n{1}", ex.Message, ex.StackTrace));
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(String.Format("{0}\n\n{1}", ex.Message, ex.StackTrace));
                    }
                }
            }
        }        
    }
}
