using OblaVo.CommonStructures;

namespace Alsavia.Threading.Queue
{
    /// <summary>
    /// Interface for a Lock Free Queue
    /// </summary>
    /// <typeparam name="T">The type to insert into the queue</typeparam>
    public interface IThreadSafeQueue<T>
    {
        void Enqueue(T item, RequestPriority priority);
        void Enqueue(T item);
        /// <summary>
        /// Returns default(T), null for the queues here, when empty instead of throwing.
        /// </summary>
        T Dequeue();
        int Count { get; }
    }
}
