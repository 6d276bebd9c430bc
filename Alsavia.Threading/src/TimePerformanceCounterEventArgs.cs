using System;

namespace Alsavia.Threading
{
    /// <summary>
    /// Processing time of one item, in ticks, keyed by ID.
    /// </summary>
    public class TimePerformanceCounterEventArgs
    {
        /// <summary>
        /// The identifier of the capacity
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// The amount of time in ticks for the processing time
        /// </summary>
        public long Time { get; set; }

        public TimePerformanceCounterEventArgs(Guid id, long time)
        {
            ID = id;
            Time = time;
        }
    }   
}
