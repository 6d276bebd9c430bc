/*
 * Thread-safe priority queue base class: every Enqueue, Dequeue and Count call takes one lock
 * around a DynamicPriorityQueue. Enqueue without a priority uses Normal. Dequeue turns an
 * InvalidOperationException from the inner queue into default(T), which is null for reference
 * types.
 */
using System;
using OblaVo.CommonStructures;

namespace Alsavia.Threading.Queue
{
    public abstract class QueueBase<T> : IThreadSafeQueue<T>
    {
        private readonly object mLock = new object();
        private readonly DynamicPriorityQueue<T> mItems = new DynamicPriorityQueue<T>(4);

        #region IThreadSafeQueue

        public virtual void Enqueue(T item)
        {
            // This call dispatches virtually, so a subclass's two-argument override, such as
            // RequestQueue's timestamping, also runs for this overload.
            this.Enqueue(item, RequestPriority.Normal);
        }

        public virtual void Enqueue(T item, RequestPriority priority)
        {
            lock (mLock)
            {
                mItems.Enqueue(item, priority);
            }
        }

        public virtual T Dequeue()
        {
            T dequeuedItem;

            try
            {
                lock (mLock)
                {
                    dequeuedItem = mItems.Dequeue();
                }
            }
            catch (InvalidOperationException)
            {
                dequeuedItem = default(T);
            }

            return dequeuedItem;
        }

        public int Count
        {
            get
            {
                int count;
                lock (mLock)
                {
                    count = mItems.Count;
                }
                return count;
            }
        }
        #endregion
    }
}
