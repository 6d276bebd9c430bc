/*
 * Handler signature for work-complete events, carrying WorkCompleteEventArgs.
 */
namespace Alsavia.Threading
{
    public delegate void WorkCompleteHandler(object sender, WorkCompleteEventArgs args);
}
