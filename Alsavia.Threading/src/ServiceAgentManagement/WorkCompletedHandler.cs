/*
 * Handler signature for ServiceAgent.WorkCompleted, carrying the result in WorkResultArgs.
 */
namespace Alsavia.Threading.ServiceAgentManagement
{
    public delegate void WorkCompletedHandler(object sender, WorkResultArgs args);
}
