using System;
using System.Threading;
using OblaVo.CommonStructures;

namespace Alsavia.Threading
{
	/// <summary>
	/// Runs payloads on thread-pool threads without queueing or priority ordering. A payload whose
	/// service agent is not in the registry is dropped without a callback.
	/// </summary>
	public class AsyncPayloadRunner
	{

		private readonly Threading.ServiceAgentManagement.ServiceAgentRegistry mServiceAgentRegistry;
		private readonly Threading.ServiceAgentManagement.ServiceAgentManager mServiceAgentManager;

		public AsyncPayloadRunner(Threading.ServiceAgentManagement.ServiceAgentRegistry registry)
		{
			this.mServiceAgentRegistry = registry;
			this.mServiceAgentManager = new Threading.ServiceAgentManagement.ServiceAgentManager(this.mServiceAgentRegistry);
		}

		public void SubmitPayload(Payload p)
		{
			// The payload is the work-item state, so ExecuteWork must cast it back to Payload.
			ThreadPool.QueueUserWorkItem(ExecuteWork, p);
		}

		private void ExecuteWork(object data)
		{
			Payload p = (Payload)data;

			ServiceAgentManagement.ServiceAgent serviceAgent = mServiceAgentRegistry.Find(p.ServiceAgentGuid);
			// A payload whose agent was already removed from the registry is never run and raises
			// no Error.
			if (serviceAgent != null)
			{
				WorkMethod work = p.WorkMethod.InvokeMethodThroughReflection;
				// Async delegate invocation runs the work on a second thread and calls
				// ProcessCompletedPayload with the payload as AsyncState.
				work.BeginInvoke(p.TypesArgs, p.WorkMethodArgs, this.ProcessCompletedPayload, p);
			}
		}

		private void ProcessCompletedPayload(IAsyncResult result)
		{
			// This cast holds because the IAsyncResult comes from a delegate BeginInvoke.
			System.Runtime.Remoting.Messaging.AsyncResult thisResult = (System.Runtime.Remoting.Messaging.AsyncResult)result;
			WorkMethod caller = (WorkMethod)thisResult.AsyncDelegate;

			object returnData;
			try
			{
				// InvokeMethodThroughReflection returns exceptions as values, so both this path
				// and the catch end with returnData holding an Exception.
				returnData = caller.EndInvoke(result);
			}
			catch(Exception ex)
			{
				returnData = ex;
			}

			Payload p = (Payload)result.AsyncState;

			if (returnData is Exception)
			{
				Exception ex = returnData as Exception;
				// Error handlers may replace the exception, and the replacement is what reaches
				// the callback.
				OnError(ref ex);
				returnData = ex;
			}		

			// The agent is looked up again because it may have been removed while the work ran. If
			// so, the result is discarded.
			ServiceAgentManagement.ServiceAgent serviceAgent = mServiceAgentRegistry.Find(p.ServiceAgentGuid);
			if (serviceAgent != null)
			{
				mServiceAgentManager.PerformCallback(p, returnData, OnError);
			}
		}

		public event ErrorEventHandler Error;
		private void OnError(ref Exception ex)
		{
			if (Error != null)
			{
				ErrorEventArgs e = new ErrorEventArgs(ex);
				Error(this, e);
				ex = e.Exception;
			}
		}
	}

	/// <summary>
	/// Tracks the guid of every service agent with work in flight. Each guid is added in BeginWork
	/// and removed once its result has been processed.
	/// </summary>
	public class BackgroundWorkWrapper : IDisposable
	{
		private IBackgroundWorkManager mBackgroundWorkManager;
		private readonly System.Collections.Generic.List<Guid> mServiceAgents;
		private bool mDisposed = false;

		public BackgroundWorkWrapper(IBackgroundWorkManager backgroundWorkManager)
		{
			mBackgroundWorkManager = backgroundWorkManager;
			mServiceAgents = new System.Collections.Generic.List<Guid>();
		}

		private void UnregisterPendingServiceAgents()
		{
			mServiceAgents.Clear();
		}

		#region IDisposable

		// Use C# destructor syntax for finalization code.
		~BackgroundWorkWrapper()
		{
			// Simply call Dispose(false).
			Dispose(false);
		}


		// Implement IDisposable.
		// Do not make this method virtual.
		// A derived class should not be able to override this method.
		public void Dispose()
		{
			Dispose(true);
			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}


		// Dispose(bool disposing) executes in two distinct scenarios.
		// If disposing equals true, the method has been called directly
		// or indirectly by a user's code. Managed and unmanaged resources
		// can be disposed.
		// If disposing equals false, the method has been called by the 
		// runtime from inside the finalizer and you should not reference 
		// other objects. Only unmanaged resources can be disposed.
		protected virtual void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if(!this.mDisposed)
			{
				// If disposing equals true, dispose all managed 
				// and unmanaged resources.
				if( disposing )
				{
					// Dispose managed resources.
					if (mBackgroundWorkManager != null)
					{						
						if (mServiceAgents.Count > 0)
						{
							UnregisterPendingServiceAgents();
						}
						mBackgroundWorkManager = null;
					}
				}
			}
			// Set on both paths, so a later Dispose(true) after finalization does nothing.
			this.mDisposed = true;
		}

		#endregion

		protected virtual ProxyContextBase CreateProxyContext(string assemblyName, string className, string methodName, bool isStatic)
		{
			return new WorkMethodProxyContext(assemblyName, className, methodName, isStatic);
		}

		protected virtual void DoProcessPayloadResult(object o)
		{
			PayloadResultParams parameters = (PayloadResultParams)o;
			object result = parameters.RequestResult;

			// Any Exception object is reported through WorkException, even one the work method
			// returned as its normal value.
			if (result is Exception)
			{
				OnWorkException(new WorkExceptionEventArgs(result as Exception));
				return;
			}

			OnWorkComplete(new WorkCompleteEventArgs(result));
		}

		private void ProcessPayloadResult(object o)
		{
			PayloadResultParams parameters = (PayloadResultParams)o;
			try
			{
				DoProcessPayloadResult(o);
			}
			finally
			{
				// In finally, so the agent is unregistered and forgotten even when a WorkComplete
				// or WorkException handler throws.
				parameters.MyServiceAgent.UnRegister();
				mServiceAgents.Remove(parameters.MyServiceAgent.Guid);
			}			
		}

		public void Sync(Threading.ServiceAgentManagement.ServiceAgent agent, object result) 
		{
			// Results for this agent type are posted through its AsyncOp, so handlers run wherever
			// that operation dispatches. All other agents are handled on the calling thread.
			if (agent is Threading.ServiceAgentManagement.GenericWorkServiceAgent)
			{
				((Threading.ServiceAgentManagement.GenericWorkServiceAgent)agent).AsyncOp.Post(
					this.ProcessPayloadResult,
					new PayloadResultParams
						{
							MyServiceAgent = agent,
							RequestResult = result
						});
			}
			else
			{
				ProcessPayloadResult(new PayloadResultParams
						{
							MyServiceAgent = agent,
							RequestResult = result
						});
			}
		}

		public event WorkCompleteHandler WorkComplete;
		public event WorkExceptionHandler WorkException;

		protected virtual void OnWorkComplete(WorkCompleteEventArgs e)
		{
			if (WorkComplete != null)
			{
				WorkComplete(this, e);
			}
		}

		protected virtual void OnWorkException(WorkExceptionEventArgs e)
		{
			if (WorkException != null)
			{
				WorkException(this, e);
			}
		}

		internal void BeginWork(RequestPriority priority, System.Type[] typeList, 
			string assemblyName, string className, string methodName, bool isStatic, 
			Threading.ServiceAgentManagement.ServiceAgent serviceAgent, params object[] dataList)
		{
			ProxyContextBase proxy = CreateProxyContext(assemblyName, className, methodName, isStatic);
			BeginWork(priority, proxy, serviceAgent, typeList, dataList);
		}

		internal void BeginWork(RequestPriority priority, ProxyContextBase workProxy, Threading.ServiceAgentManagement.ServiceAgent serviceAgent, params object[] dataList)
		{
			// A null type list makes Payload derive parameter types from the runtime types of the
			// arguments.
			BeginWork(priority, workProxy, serviceAgent, null, dataList);
		}

		internal void BeginWork(RequestPriority priority, ProxyContextBase workProxy, Threading.ServiceAgentManagement.ServiceAgent serviceAgent, System.Type[] typeList, params object[] dataList)
		{
			// Added before submission, so the guid is already tracked if the result arrives
			// quickly.
			mServiceAgents.Add(serviceAgent.Guid);
			if (!mBackgroundWorkManager.SubmitPayload(new Payload(
				priority,
				workProxy,
				serviceAgent.Guid,
				new Threading.ServiceAgentManagement.ServiceAgentContext("WorkCompletedCallback"),
				typeList,
				dataList
				)))
			{
				// At the MaxPayloads cap the work never runs. The refusal goes the way of a failed
				// work method: WorkException, then the agent is unregistered and its guid dropped.
				Sync(serviceAgent, new InvalidOperationException("The background work manager is at its MaxPayloads cap"));
			}
		}
	}

	public class PayloadResultParams
	{
		public Threading.ServiceAgentManagement.ServiceAgent MyServiceAgent { get; set; }
		public object RequestResult { get; set; }
	}
}
