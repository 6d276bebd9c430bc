/*
 * Runs submitted payloads through two background stages and reports progress through events.
 * SubmitPayload puts a payload on a priority request queue and signals the request processor. That
 * processor's completion callback moves the payload and its result onto the response queue and
 * signals the response processor. The response processor's completion callback runs the service
 * agent callback and marks the payload finished. CurrentPayloads counts outstanding payloads under
 * a lock shared by caller and processor threads, and SubmitPayload refuses work once the count
 * reaches MaxPayloads. Start must be called before queued work is processed, since the processor
 * threads only begin there.
 */
using System;
using System.Threading;
using Alsavia.Threading.Processor;
using Alsavia.Threading.Queue;
using Alsavia.Threading.ServiceAgentManagement;

namespace Alsavia.Threading
{
	public class BackgroundWorkManager : IBackgroundWorkManager, IDisposable
	{
		/// <summary>
		/// Defaults to a tenth of the pool's worker-thread maximum by integer division, e.g. a
		/// maximum of 1000 gives 100.
		/// </summary>
		private int mMaxThreads = (GetMaxThreadPoolThreads() / 10);
		private int mMaxPayloads = Int32.MaxValue;

		private readonly IThreadSafeQueue<Payload> mRequestQueue = new RequestQueue();
		private readonly IThreadSafeQueue<ResponseQueueMessage> mResponseQueue = new ResponseQueue();
		private readonly ServiceAgentRegistry mServiceAgentRegistry;
		private readonly ServiceAgentManager mServiceAgentManager;
		/// <summary>
		/// Auto-reset: each Set releases one wait, and several Sets made before the processor waits
		/// again collapse into one, so a single wake-up can stand for several queued items.
		/// </summary>
		private readonly EventWaitHandle mRequestQueueWaitHandle = new AutoResetEvent(false);
		private readonly EventWaitHandle mResponseQueueWaitHandle = new AutoResetEvent(false);
		private int mProcessedPayloads;
		private readonly object mCurrentPayloadsLock = new object();
		private readonly RequestProcessor mRequestProcessor;
		private readonly ResponseProcessor mResponseProcessor;
		private bool mIsDisposed;

		public BackgroundWorkManager(ServiceAgentRegistry serviceAgentRegistry)
		{
			State = ControllerState.UnStarted;
			CurrentPayloads = 0;
			
			OnRequestQueueLengthChange();

			mServiceAgentRegistry = serviceAgentRegistry;
			mServiceAgentManager = new ServiceAgentManager(mServiceAgentRegistry);
			mRequestProcessor = new RequestProcessor(mRequestQueue, mRequestQueueWaitHandle, mServiceAgentRegistry)
			                    	{
				                        		QueueLengthChangeDelegate = OnRequestQueueLengthChange,
				                        		ControllerCallBack = RequestProcessorPayloadCompletion,
				                        		ServiceAgentNoLongerActive = ServiceAgentNoLongerActive
			                    	};
			mResponseProcessor = new ResponseProcessor(mResponseQueue, mResponseQueueWaitHandle, mServiceAgentRegistry)
			                     	{
				                        		OnError = OnError,
				                        		OnSuccess = OnSuccess,
				                        		QueueLengthChangeDelegate = OnResponseQueueLengthChange,
				                        		ControllerCallBack = ResponseProcessorPayloadCompletion,
				                        		ServiceAgentNoLongerActive = ServiceAgentNoLongerActive
			                    	};
		}

		private static int GetMaxThreadPoolThreads()
		{
			int maxThreads, maxIoThreads;
			System.Threading.ThreadPool.GetMaxThreads(out maxThreads, out maxIoThreads);
			return maxThreads;
		}

		public event ErrorEventHandler Error;
		public event SuccessEventHandler Success;
		public event QueueLengthChangeEventHandler RequestQueueLengthChange;
		public event QueueLengthChangeEventHandler ResponseQueueLengthChange;
		public event ProcessedPayloadsEventHandler ProcessedPayloads;
		public event ProcessingTimeEventHandler ProcessingTime;

		#region Accessors

		/// <summary>
		/// Handlers may replace e.Exception, and the replacement is written back through ref to the
		/// caller; with no handler attached the exception is left unchanged.
		/// </summary>
		private void OnError(ref Exception ex)
		{
			if (Error != null)
			{
				ErrorEventArgs e = new ErrorEventArgs(ex);
				Error(this, e);
				ex = e.Exception;
			}
		}

		private void OnSuccess(object result)
		{
			if (Success != null)
				Success(this, new SuccessEventArgs(result));
		}

		private void OnRequestQueueLengthChange()
		{
			if (RequestQueueLengthChange != null)
				RequestQueueLengthChange(this, new PerformanceCounterEventArgs(RequestQueueLength));
		}

		private void OnResponseQueueLengthChange()
		{
			if (ResponseQueueLengthChange != null)
				ResponseQueueLengthChange(this, new PerformanceCounterEventArgs(ResponseQueueLength));
		}

		private void OnProcessedPayloads()
		{
			mProcessedPayloads++;
			if (ProcessedPayloads != null)
				ProcessedPayloads(this, new PerformanceCounterEventArgs(mProcessedPayloads));
		}

		/// <summary>
		/// Reports whole seconds by integer division, so 2500 ms becomes 2.
		/// </summary>
		private void OnProcessingTime(Payload p)
		{
			if (ProcessingTime != null)
				ProcessingTime(this, new TimePerformanceCounterEventArgs(p.ID, (p.MillisecondsElapsed / 1000)));
		}

		public int RequestQueueLength
		{
			get { return mRequestQueue.Count; }
		}

		public int ResponseQueueLength
		{
			get { return mResponseQueue.Count; }
		}

		public int CurrentPayloads { get; private set; }

		public ControllerState State { get; private set; }

		public int MaxBackgroundThreads
		{
			get { return mMaxThreads; }
			set
			{
				// Values below 1 are ignored; an accepted value is also passed on to the request
				// processor.
				if (value >= 1)
				{
					mRequestProcessor.MaxBackgroundThreads = value;
					mMaxThreads = value;
				}
			}
		}

		public int MaxPayloads
		{
			get { return mMaxPayloads; }
			set
			{
				if (value > 0)
				{
					mMaxPayloads = value;
				}
			}
		}

		#endregion Accessors

		#region Mutators

		public void Start()
		{
			State = ControllerState.Started;
			mRequestProcessor.Start();
			mResponseProcessor.Start();
		}

		/// <summary>
		/// Only the request processor is stopped; the response processor is stopped separately
		/// through StopResponseProcessor.
		/// </summary>
		public void Stop()
		{
			State = ControllerState.Stopped;
			mRequestProcessor.Stop();
		}

		public bool SubmitPayload(Payload p)
		{
			if (mIsDisposed)
			{
				throw new ObjectDisposedException("Dispose() has previously been called on the BackgroundWorkManager");
			}

			// Refuses without enqueuing once the count reaches the cap, e.g. MaxPayloads 5 with 5
			// outstanding returns false for a sixth payload.
			if (CurrentPayloads < MaxPayloads)
			{
				mRequestQueue.Enqueue(p, p.Priority);
				OnRequestQueueLengthChange();
				mRequestQueueWaitHandle.Set();
				lock (mCurrentPayloadsLock)
				{
					CurrentPayloads++;
				}
				return true;
			}
			return false;
		}

		#endregion Mutators

		#region Processing Methods

		/// <summary>
		/// Handed to the request processor as its completion callback; it queues the payload with
		/// its result for the response stage and then wakes that stage.
		/// </summary>
		private void RequestProcessorPayloadCompletion(Payload p, object result)
		{
			mResponseQueue.Enqueue(new ResponseQueueMessage(p, result));
			OnResponseQueueLengthChange();
			mResponseQueueWaitHandle.Set();
			OnResponseQueueLengthChange();
		}

		private void ResponseProcessorPayloadCompletion(Payload p, object result)
		{
			// The agent callback runs first, with OnError passed in, and only afterwards does the
			// payload stop counting as outstanding.
			mServiceAgentManager.PerformCallback(p, result, OnError);
			// This decrement and the one in ServiceAgentNoLongerActive are the only places a
			// submitted payload leaves the count. Both run on processor threads while SubmitPayload
			// increments on the caller's, hence the lock.
			lock (mCurrentPayloadsLock)
			{
				CurrentPayloads--;
			}
			OnProcessedPayloads();
			OnProcessingTime(p);
		}

		/// <summary>
		/// Lowers the outstanding count without any agent callback, processed-payload event or
		/// timing event.
		/// </summary>
		private void ServiceAgentNoLongerActive()
		{
			lock (mCurrentPayloadsLock)
			{
				CurrentPayloads--;
			}
		}

		public void StartResponseProcessor()
		{
			mResponseProcessor.Start();
		}

		public void StopResponseProcessor()
		{
			mResponseProcessor.Stop();
		}

		/// <summary>
		/// Each processor's Dispose sets its terminate event, after which its thread by default
		/// flushes its queue and closes its handles; mIsDisposed then makes SubmitPayload throw.
		/// </summary>
		public void Dispose()
		{
			mRequestProcessor.Dispose();
			mResponseProcessor.Dispose();

			mIsDisposed = true;
		}


		#endregion Processing Methods
	}
}
