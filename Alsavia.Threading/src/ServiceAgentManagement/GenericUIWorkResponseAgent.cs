/*
 * Response agent that raises WorkCompleted on the synchronization context captured at
 * construction, rather than on the thread that finished the work.
 */
using System.ComponentModel;

namespace Alsavia.Threading.ServiceAgentManagement
{
    public class GenericUIWorkResponseAgent : GenericWorkResponseAgent
    {
        private readonly AsyncOperation mAsyncOp;
        public GenericUIWorkResponseAgent(ServiceAgentRegistry agentRegistry)
            : base(agentRegistry)
        {
            // CreateOperation captures the current SynchronizationContext, so construct this agent
            // on the thread that should receive results, such as a UI thread.
            mAsyncOp = AsyncOperationManager.CreateOperation(null);
        }

        /// <summary>
        /// The response agent for the work manager
        /// </summary>
        /// <param name="result">result of the background work</param>
        protected override void WorkCompletedCallback(object result)
        {
            mAsyncOp.Post(RaiseWorkCompleteOnCallingThread, result);
        }

        private void RaiseWorkCompleteOnCallingThread(object o)
        {
            OnWorkCompleted(o);
        }
    }

}
