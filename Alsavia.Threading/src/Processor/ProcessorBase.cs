/*
 * Runs one dedicated worker thread per processor, which sleeps until either its queue's wait
 * handle or its terminate event is signalled and calls DoWork for each queue signal. Start
 * launches the thread once and then signals it. Dispose sets the terminate event, after which the
 * thread runs PerformDisposal; by default that empties the queue and closes both handles.
 * Subclasses supply DoWork.
 */
using System;
using System.Threading;
using Alsavia.Threading.Queue;
using Alsavia.Threading.ServiceAgentManagement;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Alsavia.Threading.Processor
{
	public abstract class ProcessorBase<T> : IDisposable
	{
		const int ProcessorEvent = 0;
		const int TerminateEvent = 1;

		protected IThreadSafeQueue<T> mItemQueue;
		private readonly Thread mWorker;
		private readonly WaitHandle[] ProcessorEvents;
		protected System.Threading.EventWaitHandle mWaitHandle;
		protected readonly ManualResetEvent mTerminateHandle;
		protected bool mTerminated;
		protected ServiceAgentRegistry mRegistry;

		public ProcessorState State { get; set; }
		public OnQueueLengthChangeMethod QueueLengthChangeDelegate { get; set; }

		public void OnQueueLengthChange()
		{
			if (QueueLengthChangeDelegate != null)
			{
				QueueLengthChangeDelegate();
			}
		}

		protected ProcessorBase(
			IThreadSafeQueue<T> itemQueue, 
			EventWaitHandle waitHandle, 
			ServiceAgentRegistry registry,
			string threadName,
			ThreadPriority priority)
		{
			State = ProcessorState.UnStarted;

			mItemQueue = itemQueue;
			mWaitHandle = waitHandle;
			mRegistry = registry;
			mTerminated = false;
			mTerminateHandle = new ManualResetEvent(false);
			ProcessorEvents = new System.Threading.WaitHandle[] {mWaitHandle, mTerminateHandle};

			mWorker = new Thread(RunThread)
			          	{
			          		Name = threadName,
			          		Priority = priority
			          	};
		}

		public void Dispose()
		{
			State = ProcessorState.Stopped;
			mTerminateHandle.Set();
		}

		private void RunThread()
		{
			bool terminate = false;
			while (!terminate)
			{
				// If both handles are signalled, WaitAny returns the lower index, so pending queue
				// work is served before termination.
				switch (WaitHandle.WaitAny(ProcessorEvents))
				{
					case ProcessorEvent:
						// While mTerminated is set, queue signals are consumed without running
						// DoWork until terminate arrives.
						if(!mTerminated)
						{
							DoWork();
						}
						break;
					case TerminateEvent:
						terminate = true;
						break;
				}
			}

			PerformDisposal();
		}

		protected virtual void PerformDisposal()
		{
			FlushQueue();
			mItemQueue = null;
			mTerminateHandle.Close();
			// This wait handle is the one passed in by the owner, so closing it here ends its use
			// by the owner as well.
			mWaitHandle.Close();
		}

		protected void FlushQueue()
		{
			while (mItemQueue.Count > 0)
			{
				mItemQueue.Dequeue();
			}
		}

		protected virtual void DoWork()
		{
		}

		public virtual void Start()
		{
			State = ProcessorState.Started;
			if (mWorker.ThreadState == ThreadState.Unstarted)
			{
				mWorker.Start();
			}
			// Signalling after the thread starts lets it process items that were queued before
			// Start.
			mWaitHandle.Set();
		}

		public virtual void Stop()
		{
			// Only State changes here; the worker thread keeps waiting on its handles.
			State = ProcessorState.Stopped;
		}
	}
}
