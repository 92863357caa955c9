using System;
using System.Collections.Generic;
using System.Threading;

namespace JQFramework
{
    /// <summary>
    /// JQEventQueue implements a Queue that triggers a ManualResetEvent
    /// when a new item is queued, in this way we can just wait on the
    /// ManualResetEvent (JQEventQueue.Trigger) instead of spinning to
    /// check if the queue is empty.
    /// </summary>
    /// 
    /// <typeparam name="T">Base type of value to store in the Queue</typeparam>
    public class JQEventQueue<T> : Queue<T>
    {
        /// <summary>
        /// ManualResetEvent that is triggered when a new item is added to the queue.
        /// </summary>
        public ManualResetEvent Trigger = new ManualResetEvent(false);

        /// <summary>
        /// Adds an object to the end of the JQueue
        /// </summary>
        /// <param name="toenqueue">Object to enqueue (Can be NULL)</param>
        public new void Enqueue(T toenqueue)
        {
            // Enqueue, Dequeue and Clear lock the same object, so the event state always matches
            // whether the queue holds items.
            lock (this)
            {
                base.Enqueue(toenqueue);
                Trigger.Set();
            }

        }
        /// <summary>
        /// Gets and removes an object from the beginning of the JQueue
        /// </summary>
        /// <returns>The object that is in the beginning of the JQueue. It may be null!</returns>
        public new T Dequeue()
        {
            lock (this)
            {
                // Taking the last item clears the trigger so waiters block until the next Enqueue;
                // otherwise it stays set because items remain.
                if (Count <= 1)
                {
                    Trigger.Reset();
                }
                else
                {
                    Trigger.Set();
                }
                // An empty queue still throws InvalidOperationException from Queue<T>, with the
                // trigger reset.
                return base.Dequeue();
            }
        }    
        /// <summary>
        /// Removes all objects from the JQueue and resets the trigger.
        /// </summary>
        public new void Clear()
        {
            lock (this)
            {
                base.Clear();
                Trigger.Reset();
            }
        }
    }
}
