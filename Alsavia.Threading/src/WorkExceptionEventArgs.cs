using System;

namespace Alsavia.Threading
{
    /// <summary>
    /// Carries the exception from background work. MyException is settable, so handlers may replace
    /// it.
    /// </summary>
    public class WorkExceptionEventArgs : EventArgs
    {
        /// <summary>
        /// The exception that occurred during the work
        /// </summary>
        public Exception MyException { get; set; }

        /// <summary>
        /// Creates the work exception event args to allow the event to be raised with an exception
        /// </summary>
        /// <param name="exception">Exception that was encounted while performing the work</param>
        public WorkExceptionEventArgs(Exception exception)
        {
            MyException = exception;
        }
    }
}
