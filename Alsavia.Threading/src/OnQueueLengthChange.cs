/*
 * Parameterless delegate that signals a queue length change; it passes no length.
 */
namespace Alsavia.Threading
{
    public delegate void OnQueueLengthChangeMethod();
}
