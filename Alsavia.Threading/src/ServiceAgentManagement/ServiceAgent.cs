using System;

namespace Alsavia.Threading.ServiceAgentManagement
{
    /// <summary>
    /// Base for callback targets. Each instance gets a fresh Guid, which payloads use to find it in
    /// the registry.
    /// </summary>
    public abstract class ServiceAgent
    {
        private readonly Guid mGuid = Guid.NewGuid();
        private readonly ServiceAgentRegistry mAgentRegistry;
        private WorkCompletedHandler mWorkCompleted;

        protected ServiceAgent(ServiceAgentRegistry agentRegistry)
        {
            this.mAgentRegistry = agentRegistry;
            // With a null registry the agent is never registered, so registry lookups by its Guid
            // find nothing.
            if (agentRegistry != null)
            {
                agentRegistry.Register(this);
            }
        }

        /// <summary>
        /// Gets the Guid for the service agent
        /// </summary>
        public virtual Guid Guid
        {
            get
            {
                return this.mGuid;
            }
        }

        /// <summary>
        /// The access point for the service registry.  This allows for callbacks to be registered
        /// outside of the system
        /// </summary>
        public virtual ServiceAgentRegistry ServiceAgentRegistry
        {
            get { return mAgentRegistry; }
        }

        public event WorkCompletedHandler WorkCompleted
        {
            add
            {
                WorkCompletedHandler initial;
                WorkCompletedHandler localValue = mWorkCompleted;
                // Subscribes without locking. CompareExchange is retried until no other thread
                // changed the delegate between the read and the swap, so concurrent add and remove
                // never lose a handler.
                do
                {
                    initial = localValue;
                    var newValue = (WorkCompletedHandler)Delegate.Combine(initial, value);
                    localValue = System.Threading.Interlocked.CompareExchange(ref mWorkCompleted, newValue, initial);
                } while (localValue != initial);
            }
            remove
            {
                WorkCompletedHandler initial;
                WorkCompletedHandler localValue = mWorkCompleted;
                // Same retry pattern as add.
                do
                {
                    initial = localValue;
                    var newValue = (WorkCompletedHandler)Delegate.Remove(initial, value);
                    localValue = System.Threading.Interlocked.CompareExchange(ref mWorkCompleted, newValue, initial);
                } while (localValue != initial);
            }
        }

        protected void OnWorkCompleted(object result)
        {
            // Raised on the calling thread. GenericUIWorkResponseAgent posts to its captured
            // context before calling this. The field is read once, since another thread may
            // remove the last handler.
            WorkCompletedHandler handler = mWorkCompleted;
            if (handler != null)
            {
                handler(this, new WorkResultArgs { Result = result });
            }
        }

        /// <summary>
        /// Called by the service agent when it no longer wants to recieve requests or
        /// process responses.  This gives it a chance to do any cleanup it may need to do.
        /// </summary>
        public virtual void UnRegister()
        {
        }
    }
}
