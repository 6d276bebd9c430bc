/*
 * Parameterless hook that processors raise when a payload's agent is no longer registered.
 */
namespace Alsavia.Threading
{
    public delegate void ServiceAgentNoLongerActiveCallBackMethod();
}
