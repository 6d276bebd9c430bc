/*
 * Processor lifecycle states: RequestProcessor dequeues only while Started, and ResponseProcessor
 * dequeues until Stopped.
 */
namespace Alsavia.Threading.Processor
{
    public enum ProcessorState
    {
        UnStarted,
        Started,
        Stopped
    }
}
