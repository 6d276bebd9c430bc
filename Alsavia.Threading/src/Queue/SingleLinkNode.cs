/*
 * Node of LockFreeQueue's list; a null Next marks the tail.
 */
namespace Alsavia.Threading.Queue
{
    internal class SingleLinkNode<T>
    {
        public SingleLinkNode<T> Next;
        public T Item;
    }
}
