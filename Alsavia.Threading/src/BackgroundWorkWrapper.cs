using System;
using OblaVo.CommonStructures;

namespace Alsavia.Threading
{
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
