/*
 * Event handler signature for processed-payload events, carrying PerformanceCounterEventArgs.
 */
namespace Alsavia.Threading
{
    public delegate void ProcessedPayloadsEventHandler(object sender, PerformanceCounterEventArgs args);
}
