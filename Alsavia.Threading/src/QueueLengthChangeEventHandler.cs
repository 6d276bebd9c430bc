/*
 * Event handler signature for queue length changes, carrying PerformanceCounterEventArgs.
 */
namespace Alsavia.Threading
{
    public delegate void QueueLengthChangeEventHandler(object sender, PerformanceCounterEventArgs args);
}
