/*
 * Service agent that hands each work result to a BackgroundWorkWrapper through its Sync method,
 * passing itself along with the result. It also exposes the AsyncOperation it captured at
 * construction. UnRegister only drops the wrapper, and after that results are ignored.
 */
using System.ComponentModel;

namespace Alsavia.Threading.ServiceAgentManagement
{
    public class GenericWorkServiceAgent : ServiceAgent
    {
        private BackgroundWorkWrapper mWorkWrapper;
        private readonly AsyncOperation mAsyncOp;
        public GenericWorkServiceAgent(BackgroundWorkWrapper workWrapper, ServiceAgentRegistry registry)
            : base(registry)
        {
            mWorkWrapper = workWrapper;
            mAsyncOp = AsyncOperationManager.CreateOperation(null);
        }

        public AsyncOperation AsyncOp
        {
            get { return mAsyncOp; }
        }

        /// <summary>
        /// The response agent for the work manager
        /// </summary>
        /// <param name="result">result of the background work</param>
        protected virtual void WorkCompletedCallback(object result)
        {
            // The wrapper is null after UnRegister, so late results are silently dropped.
            if (mWorkWrapper != null)
            {
                mWorkWrapper.Sync(this, result);
            }
        }

        /// <summary>
        /// Unregisters the agent
        /// </summary>
        public override void UnRegister()
        {
            mWorkWrapper = null;
        }
    }
}
