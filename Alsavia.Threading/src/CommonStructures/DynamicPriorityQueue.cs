using System;
using System.Collections.Generic;

namespace OblaVo.CommonStructures
{
    /// <summary>
    /// Growable priority queue. Dequeue gives the highest priority first and, within one
    /// priority, the item enqueued first. Not thread safe; QueueBase locks around it.
    /// </summary>
    public class DynamicPriorityQueue<T>
    {
        private readonly List<KeyValuePair<IComparable, T>> mItems;

        public DynamicPriorityQueue(int capacity)
        {
            mItems = new List<KeyValuePair<IComparable, T>>(capacity);
        }

        public int Count
        {
            get { return mItems.Count; }
        }

        public void Enqueue(T item, IComparable priority)
        {
            // Inserted after every item of the same or higher priority, so equal priorities keep
            // their arrival order.
            int index = mItems.Count;
            while (index > 0 && mItems[index - 1].Key.CompareTo(priority) < 0)
            {
                index--;
            }
            mItems.Insert(index, new KeyValuePair<IComparable, T>(priority, item));
        }

        public T Dequeue()
        {
            if (mItems.Count == 0)
            {
                throw new InvalidOperationException("The queue is empty");
            }
            T item = mItems[0].Value;
            mItems.RemoveAt(0);
            return item;
        }
    }
}
