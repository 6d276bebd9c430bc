using System;
using OblaVo.CommonStructures;

namespace Alsavia.Threading.Queue
{
    public class RequestQueue : QueueBase<Payload>
    {
        /// <summary>
        /// Enqueues a payload in a RequestPriority
        /// </summary>
        /// <param name="item">The data to enqueue</param>
        /// <param name="priority">The priority to map to an internal weighted priority</param>
        public override void Enqueue(Payload item, RequestPriority priority)
        {
            // Stamps the enqueue time so the time spent queued can be measured at dequeue.
            item.TickCount = Environment.TickCount;
            base.Enqueue(item, priority);
        }

        /// <summary>
        /// Overrides the dequeue method to update the time.  Updates the time right before it is processed
        /// </summary>
        /// <returns></returns>
        public override Payload Dequeue()
        {
            // Count and Dequeue lock separately. If another thread empties the queue in between,
            // base.Dequeue still returns null.
            Payload dequeuedPayload = this.Count > 0 ? base.Dequeue() : null;
            if (dequeuedPayload != null)
            {
                // Elapsed time is measured from the enqueue stamp, right before the payload is
                // processed.
                dequeuedPayload.UpdateMillisecondsElapsed(System.Environment.TickCount);
            }
            return dequeuedPayload;
        }
    }
}
