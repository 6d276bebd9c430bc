using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Alsavia.Threading.Queue;
using Alsavia.Threading.ServiceAgentManagement;

namespace Alsavia.Threading.Processor
{
    /// <summary>
    /// Pulls payloads off the request queue and runs each work method through a delegate
    /// BeginInvoke on a worker thread. The result, or the exception thrown, goes to
    /// ControllerCallBack.
    /// </summary>
    public class RequestProcessor : ProcessorBase<Payload>
    {
        private readonly object mThreadCountLock = new object();
        private readonly List<WaitHandle> asyncHandles = new List<WaitHandle>();
        private readonly Object mAsyncHandlesLock = new object();
        private int mThreadCount;
        /// <summary>
        /// Cap on concurrent invocations. MaxBackgroundThreads keeps it within 1 to 64, and 64 is
        /// the most handles WaitHandle.WaitAll accepts in PerformDisposal.
        /// </summary>
        private int mMaxThreads = 64;

        #region Public Properties

        public ControllerCallBackMethod ControllerCallBack { get; set; }

        public int MaxBackgroundThreads
        {
            get { return mMaxThreads; }
            set
            {
                // Values outside 1 to 64 are ignored silently, so the previous cap stays in force.
                if (value >= 1 && value <= 64)
                {
                    mMaxThreads = value;
                }
            }
        }

        public ServiceAgentNoLongerActiveCallBackMethod ServiceAgentNoLongerActive { get; set; }
        #endregion

        /// <summary>
        /// Processes requests in the request queue. Enqueues the results in the response queue
        /// </summary>
        /// <param name="requestQueue">ThreadSafeQueue used to store requests to process</param>
        /// <param name="wh">Auto reset event to wait on when requests not processing</param>
        /// <param name="registry">Service Registry where the Service agents are defined</param>
        public RequestProcessor(IThreadSafeQueue<Payload> requestQueue, EventWaitHandle wh, ServiceAgentRegistry registry)
            : base(requestQueue, wh, registry, "RequestProcessor", ThreadPriority.Normal)
        {
        }

        /// <summary>
        /// Performs the dequeuing and invokes the dequeued requests
        /// </summary>
        protected override void DoWork()
        {
            Payload dequeuedPayload;

            // The cap and state are tested before Dequeue, so no payload leaves the queue while no
            // slot is free. A null from Dequeue means the queue is empty and ends the loop.
            while (mThreadCount < mMaxThreads && State.Equals(ProcessorState.Started) &&
                   (dequeuedPayload = mItemQueue.Dequeue()) != null)
            {
                if (mTerminated)
                {
                    return;
                }
                // Raised after each removal so the reported queue length includes it.
                OnQueueLengthChange();

                // Check agent still registered
                if (mRegistry.Find(dequeuedPayload.ServiceAgentGuid) != null)
                {
                    // Only payloads whose agent is still registered are run. Otherwise the payload
                    // is dropped and ServiceAgentNoLongerActive is raised.
                    var workMethodHandle = new WorkMethod(dequeuedPayload.WorkMethod.InvokeMethodThroughReflection);
                    lock (mAsyncHandlesLock)
                    {
                        // The wait handle is kept so disposal can block until every running
                        // invocation has finished.
                        asyncHandles.Add(workMethodHandle.BeginInvoke(dequeuedPayload.TypesArgs,
                                                                      dequeuedPayload.WorkMethodArgs,
                                                                      ProcessCompletedPayload,
                                                                      dequeuedPayload).AsyncWaitHandle);
                    }
                    // Guarded by its own lock because ProcessCompletedPayload decrements it from
                    // worker threads.
                    lock (mThreadCountLock)
                    {
                        mThreadCount++;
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
        /// Delegate that will run whenver the background method is complete.  Handles the removal of the payload from
        /// the requestProcessor.
        /// </summary>
        /// <param name="result"></param>
        private void ProcessCompletedPayload(IAsyncResult result)
        {
            // Runs on the worker thread. The handle is removed first so disposal no longer waits
            // on it.
            lock (mAsyncHandlesLock)
            {
                asyncHandles.Remove(result.AsyncWaitHandle);
            }
            // Cast the IAsyncResult to an async result type and get the next handler from the end of the process
            var asyncResult = (AsyncResult)result;
            //Get the delegate and call endInvoke to get the result of the method
            var methodReflection = (WorkMethod)asyncResult.AsyncDelegate;
            object invokeResult;
            try
            {
                // EndInvoke rethrows whatever the work method threw. The exception becomes the
                // result, so the callback receives failures and values through the same path.
                invokeResult = methodReflection.EndInvoke(result);
            }
            catch (Exception e)
            {
                invokeResult = e;
            }
            result.AsyncWaitHandle.Close();

            // Once terminated, the count, the callback and the wake-up are all skipped. The lock
            // keeps disposal from closing the wait handle between the check and the Set.
            lock (mAsyncHandlesLock)
            {
                if (!mTerminated)
                {
                    lock (mThreadCountLock)
                    {
                        mThreadCount--;
                    }
                    var workPayload = (Payload)asyncResult.AsyncState;
                    if (workPayload != null && ControllerCallBack != null)
                    {
                        ControllerCallBack(workPayload, invokeResult);
                    }
                    // Wakes the processor so it can dequeue again now that a slot is free.
                    mWaitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Sets the termiated flag and calls the base algorithm for disposal
        /// </summary>
        protected override void PerformDisposal()
        {
            // Set before waiting so completions that arrive during shutdown skip the callback.
            mTerminated = true;
            lock (mAsyncHandlesLock)
            {
                if (asyncHandles.Count > 0)
                {
                    var asyncWaitHandles = asyncHandles.ToArray();
                    WaitHandle.WaitAll(asyncWaitHandles);
                    Array.ForEach(asyncWaitHandles, delegate(WaitHandle handle) { handle.Close(); });
                }
                base.PerformDisposal();
            }
        }
    }
}
