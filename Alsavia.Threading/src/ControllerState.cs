/*
 * Lifecycle states reported through IBackgroundWorkManager.State: unstarted, started and stopped.
 */
namespace Alsavia.Threading
{
    public enum ControllerState
    {
        UnStarted,
        Started,
        Stopped
    }
}
