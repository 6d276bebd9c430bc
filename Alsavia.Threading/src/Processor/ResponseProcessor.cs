/*
 * Drains a queue of completed-work messages on a below-normal-priority processor thread and routes
 * each result back to its caller. For each message whose service agent is still in the registry,
 * an exception result goes to the error hook, which may replace it, and any other result goes to
 * the success hook. In both cases the controller callback then receives the payload and the final
 * result. Messages for agents that are no longer registered get no hook or callback;
 * ServiceAgentNoLongerActive is raised instead.
 */
using System;
using System.Threading;
using Alsavia.Threading.Queue;
using Alsavia.Threading.ServiceAgentManagement;

namespace Alsavia.Threading.Processor
{
    public class ResponseProcessor : ProcessorBase<ResponseQueueMessage>
    {
        private OnErrorMethod mOnError;
        private OnSuccessMethod mOnSuccess;
        private ControllerCallBackMethod mControllerCallBack;

        #region Public Properties

        public OnErrorMethod OnError
        {
            get { return mOnError; }
            set
            {
                // A null assignment is ignored, so once a hook is set it can be replaced but never
                // cleared.
                if (value != null)
                {
                    mOnError = value;
                }
            }
        }

        public OnSuccessMethod OnSuccess
        {
            get { return mOnSuccess; }
            set
            {
                if (value != null)
                {
                    mOnSuccess = value;
                }
            }
        }

        public ControllerCallBackMethod ControllerCallBack
        {
            get { return mControllerCallBack; }
            set
            {
                // The same rule applies here: assigning null leaves the current controller
                // callback in place.
                if (value != null)
                {
                    mControllerCallBack = value;
                }
            }
        }

        public ServiceAgentNoLongerActiveCallBackMethod ServiceAgentNoLongerActive { get; set; }
        #endregion

        public ResponseProcessor(IThreadSafeQueue<ResponseQueueMessage> responseQueue, EventWaitHandle wh, ServiceAgentRegistry registry)
            : base(responseQueue, wh, registry, "ResponseProcessor", ThreadPriority.BelowNormal)
        {
        }

        /// <summary>
        /// Processes the response queue to find the response to service requests we've sent
        /// </summary>
        protected override void DoWork()
        {
            ResponseQueueMessage dequeuedItem;

            // The loop also runs in the UnStarted state, and ends when the state becomes Stopped
            // or the queue yields null.
            while (!State.Equals(ProcessorState.Stopped) &&
                   (dequeuedItem = mItemQueue.Dequeue()) != null)
            {
                // Disposal sets this flag, and it is checked after the dequeue, so the item just
                // taken is discarded without any callback.
                if (mTerminated)
                {
                    return;
                }

                OnQueueLengthChange();
                // A registry miss means the agent was removed while its work ran, so neither hook
                // nor the controller callback sees this result.
                if (mRegistry.Find(dequeuedItem.Payload.ServiceAgentGuid) != null)
                {

                    // If we have the exception, then it will be the return result
                    if (dequeuedItem.Result is Exception)
                    {
                        var e = (Exception)dequeuedItem.Result;
                        if (mOnError != null)
                        {
                            mOnError(ref e);
                        }
                        // Writes back any substitute exception the error hook made, so the
                        // controller callback receives that substitute.
                        dequeuedItem.Result = e;
                    }
                    else
                    {
                        if (mOnSuccess != null)
                        {
                            mOnSuccess(dequeuedItem.Result);
                        }
                    }

                    // Call the service agent back method
                    if (mControllerCallBack != null)
                    {
                        // Runs for both outcomes, after the error or success hook.
                        mControllerCallBack(dequeuedItem.Payload, dequeuedItem.Result);
                    }
                }
                else
                {

                    if (ServiceAgentNoLongerActive != null)
                    {
                        ServiceAgentNoLongerActive();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the termiated flag and calls the base algorithm for disposal
        /// </summary>
        protected override void PerformDisposal()
        {
            // Set before the base disposal so that a DoWork loop still running exits after its
            // next dequeue.
            mTerminated = true;
            base.PerformDisposal();
        }
    }
}
