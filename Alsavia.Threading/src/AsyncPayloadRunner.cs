/*
 * Runs a payload's work method on the thread pool and hands its result to the service agent
 * manager. SubmitPayload queues ExecuteWork, which starts the reflective call only if the
 * payload's agent is still in the registry, and passes ProcessCompletedPayload as the completion
 * callback with the payload as its state. The completion turns a thrown exception into the result
 * after the Error event has had a chance to replace it. It then looks the agent up again, so an
 * agent removed while its work ran gets no callback.
 */
using System;
using System.Threading;

namespace Alsavia.Threading
{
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
			ThreadPool.QueueUserWorkItem(ExecuteWork, p);
		}

		private void ExecuteWork(object data)
		{
			Payload p = (Payload)data;

			ServiceAgentManagement.ServiceAgent serviceAgent = mServiceAgentRegistry.Find(p.ServiceAgentGuid);
			if (serviceAgent != null)
			{
				WorkMethod work = p.WorkMethod.InvokeMethodThroughReflection;
				work.BeginInvoke(p.TypesArgs, p.WorkMethodArgs, this.ProcessCompletedPayload, p);
			}
		}

		private void ProcessCompletedPayload(IAsyncResult result)
		{
			System.Runtime.Remoting.Messaging.AsyncResult thisResult = (System.Runtime.Remoting.Messaging.AsyncResult)result;
			WorkMethod caller = (WorkMethod)thisResult.AsyncDelegate;

			object returnData;
			try
			{
				// An exception from the work method surfaces here and is kept as the result, so
				// the agent receives it in place of a return value.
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
				// Handlers may replace the exception through the event args, and the agent then
				// receives the replacement.
				OnError(ref ex);
				returnData = ex;
			}		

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
}
