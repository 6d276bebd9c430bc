/*
 * Event data carrying a work result for SuccessEventHandler subscribers.
 */
using System;

namespace Alsavia.Threading
{
    public class SuccessEventArgs : EventArgs
    {
        public object Result { get; set; }
        public SuccessEventArgs(object result)
        {
            Result = result;
        }
    }
}
