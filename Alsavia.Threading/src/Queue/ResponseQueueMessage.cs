namespace Alsavia.Threading.Queue
{
    /// <summary>
    /// Provides a container for storing the request and the response of an invocation
    /// </summary>
    public class ResponseQueueMessage
    {
        public Payload Payload { get; set; }
        public object Result { get; set; }

        /// <summary>
        /// Result is either the return value or an Exception. ResponseProcessor tells them apart by
        /// type.
        /// </summary>
        public ResponseQueueMessage(Payload p, object r)
        {
            Payload = p;
            Result = r;
        }
    }
}
