namespace Alsavia.Threading.Queue
{
    public class ResponseQueue : QueueBase<ResponseQueueMessage>
    {
        /// <summary>
        /// Enqueues a response message in queue.  The priority comes from the payload in the Priority field
        /// </summary>
        /// <param name="item">The value to enqueue</param>
        public override void Enqueue(ResponseQueueMessage item)
        {
            // Re-stamps the time, so elapsed covers only the time in this queue. Payload must not
            // be null, because its Priority orders the response.
            item.Payload.TickCount = System.Environment.TickCount;
            base.Enqueue(item, item.Payload.Priority);
        }

        /// <summary>
        /// Overrides the dequeue method to update the time.  Updates the time right before it is received
        /// </summary>
        /// <returns></returns>
        public override ResponseQueueMessage Dequeue()
        {
            // As in RequestQueue, a queue emptied between Count and Dequeue still gives null.
            ResponseQueueMessage dequeuedMessage = Count > 0 ? base.Dequeue() : null;
            if (dequeuedMessage != null)
            {
                dequeuedMessage.Payload.UpdateMillisecondsElapsed(System.Environment.TickCount);
            }
            return dequeuedMessage;
        }
    }
}
