namespace Alsavia.Threading.Queue
{
    /// <summary>
    /// Linked queue that always keeps a sentinel node at head, so the first real item is head.Next.
    /// Any number of threads may enqueue while one thread dequeues. Priority enqueue and Count
    /// throw NotSupportedException.
    /// </summary>
    public class LockFreeQueue<T> : IThreadSafeQueue<T>
    {
        private SingleLinkNode<T> head;
        private SingleLinkNode<T> tail;

        public LockFreeQueue()
        {
            // With the sentinel, a null head.Next means empty, and Enqueue never needs a special
            // case for the first item.
            head = new SingleLinkNode<T>();
            tail = head;
        }

        /// <summary>
        /// Enqueue a linked node to the lock free queue
        /// </summary>
        /// <param name="item">The datatype for the enqueued item</param>
        public void Enqueue(T item)
        {
            var newNode = new SingleLinkNode<T> { Item = item };
            // The swap gives each producer its own predecessor, so no link is lost. Until that
            // predecessor's Next is set, Dequeue sees the queue end before the new node.
            System.Threading.Interlocked.Exchange(ref tail, newNode).Next = newNode;
        }

        /// <summary>
        /// Not supported - not needed for lock free queue
        /// </summary>
        /// <param name="item">The datatype for the enqueued item</param>
        /// <param name="priority">Not used</param>
        public void Enqueue(T item, OblaVo.CommonStructures.RequestPriority priority)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Dequeue an item from the lock free queue
        /// </summary>
        /// <returns>If head.Next is null then default(T) is returned, otherwise dequeued item is returned</returns>
        public T Dequeue()
        {
            // An empty queue returns default(T), which is null for reference types, instead of
            // throwing.
            if (head.Next == null)
                return default(T);
            var node = head;
            var element = node.Next.Item;
            // The dequeued node becomes the new sentinel. Its Item stays referenced until the next
            // dequeue.
            head = node.Next;
            return element;
        }


        public int Count
        {
            get { throw new System.NotSupportedException(); }
        }
    }
}
