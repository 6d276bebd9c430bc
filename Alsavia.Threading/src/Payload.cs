/*
 * Holds one unit of background work: the proxy for the method to run, its arguments and their
 * parameter types, the owning service agent's guid, a callback context and a priority. Each
 * payload gets a fresh ID on construction, and UpdateMillisecondsElapsed accumulates its
 * processing time from successive tick counts.
 */
using System;
using OblaVo.CommonStructures;
using Alsavia.Threading.ServiceAgentManagement;

namespace Alsavia.Threading
{
	public class Payload
	{
		private long mMillisecondsElapsed = 0L;

		internal Guid ID { get; set; }
		internal ProxyContextBase WorkMethod { get; set; }
		internal ServiceAgentContext CallBackMethod { get; set; }
		internal object[] WorkMethodArgs { get; set; }
		internal System.Type[] TypesArgs { get; set; }
		internal Guid ServiceAgentGuid { get; set; }

		public long MillisecondsElapsed
		{
			get { return mMillisecondsElapsed; }
		}
		public int TickCount { get; set; }
		public RequestPriority Priority { get; set; }

		public Payload(RequestPriority priority, ProxyContextBase workMethod, Guid serviceAgentGuid, ServiceAgentContext callBackMethod, params object[] workerArgs)
		{
			this.ID = Guid.NewGuid();
			this.Priority = priority;
			this.WorkMethod = workMethod;
			this.ServiceAgentGuid = serviceAgentGuid;
			this.CallBackMethod = callBackMethod;
			this.WorkMethodArgs = workerArgs;
			this.TypesArgs = DeriveTypesFromData(this.WorkMethodArgs);
		}

		public Payload(RequestPriority priority, ProxyContextBase workMethod, Guid serviceAgentGuid, ServiceAgentContext callBackMethod, System.Type[] typesArgs, params object[] workerArgs)
		{
			this.ID = Guid.NewGuid();
			this.Priority = priority;
			this.WorkMethod = workMethod;
			this.ServiceAgentGuid = serviceAgentGuid;
			this.CallBackMethod = callBackMethod;
			this.WorkMethodArgs = workerArgs;
			// A null typesArgs falls back to the runtime types of the arguments, the same as the
			// first constructor.
			this.TypesArgs = typesArgs ?? DeriveTypesFromData(this.WorkMethodArgs);
		}

		static Type[] DeriveTypesFromData(object[] parameters)
		{
			System.Type[] argTypes = new System.Type[0];
			if(parameters != null)
			{
				argTypes = new System.Type[parameters.Length];
				for(int i = 0; i < parameters.Length; ++i)
				{
					// A null argument array yields an empty type array, but a null element throws
					// NullReferenceException here; passing non-null typesArgs to the second
					// constructor skips this loop.
					argTypes[i] = parameters[i].GetType();
				}
			}
			return argTypes;
		}

		// Override the Object.Equals(object o) method:
		public override bool Equals (object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (! obj.GetType().Equals(typeof(Payload)))
			{
				return false;
			}

			Payload p = (Payload)obj;

			if (!this.WorkMethod.Equals(p.WorkMethod))
			{
				return false;
			}

			if (!this.CallBackMethod.Equals(p.CallBackMethod))
			{
				return false;
			}			

			// Arguments are compared element by element with object.Equals; Priority, ID and
			// ServiceAgentGuid take no part, so two separately created payloads can be equal.
			if (this.WorkMethodArgs.Length != p.WorkMethodArgs.Length)
			{
				return false;
			}

			for (int i = 0; i < this.WorkMethodArgs.Length; i++)
			{
				if (! object.Equals(this.WorkMethodArgs[i], p.WorkMethodArgs[i]))
				{
					return false;
				}
			}

			return true;
		}

		// Override the Object.GetHashCode method. Built from the work method and callback only,
		// which Equals compares by reference, so equal payloads hash alike.
		public override int GetHashCode()
		{
			return this.WorkMethod.GetHashCode() ^ this.CallBackMethod.GetHashCode();
		}

		public void UpdateMillisecondsElapsed(int latestTickCount)
		{
			// Adds the ticks since the last recorded count and moves the mark forward: with
			// TickCount 1000 and a latest count of 1600, it adds 600 ms and stores 1600. While
			// TickCount is still 0, the first call adds the whole tick value.
			mMillisecondsElapsed += latestTickCount - TickCount;
			TickCount = latestTickCount;
		}
	}
}
