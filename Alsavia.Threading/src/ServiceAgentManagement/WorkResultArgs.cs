/*
 * Event data for WorkCompleted; Result holds the value given to OnWorkCompleted, which may be an
 * exception.
 */
using System;

namespace Alsavia.Threading.ServiceAgentManagement
{
    public class WorkResultArgs : EventArgs
    {
        public object Result { get; set; }
    }
}
