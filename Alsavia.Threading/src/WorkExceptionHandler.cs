/*
 * Handler signature for work exceptions, carrying the exception in WorkExceptionEventArgs.
 */
namespace Alsavia.Threading
{
    public delegate void WorkExceptionHandler(object sender, WorkExceptionEventArgs args);
}
