/*
 * Event handler signature carrying TimePerformanceCounterEventArgs with an id and a tick time.
 */
namespace Alsavia.Threading
{
    public delegate void ProcessingTimeEventHandler(object sender, TimePerformanceCounterEventArgs args);
}
