/*
 * Thread-safe map from agent guid to ServiceAgent. Each ServiceAgent adds itself when constructed
 * with a registry, and the processors and ServiceAgentManager look agents up before running or
 * delivering work. Find returns null for an unknown guid.
 */
using System;
using System.Collections.Generic;

namespace Alsavia.Threading.ServiceAgentManagement
{
    public class ServiceAgentRegistry
    {
        readonly IDictionary<Guid, ServiceAgent> registeredAgents = new Dictionary<Guid, ServiceAgent>();
        private readonly object mLock = new object();

        public ServiceAgent Find(Guid serviceAgentGuid)
        {
            lock (mLock)
            {
                ServiceAgent agent;
                // On a miss, TryGetValue leaves agent null, and callers treat that as the agent
                // being no longer active.
                registeredAgents.TryGetValue(serviceAgentGuid, out agent);
                return agent;
            }
        }

        public void Register(ServiceAgent agentToRegister)
        {
            if (agentToRegister.Guid.Equals(Guid.Empty))
            {
                throw new ArgumentException("UnableToRegisterServiceAgentWithEmptyGuid");
            }
            lock (mLock)
            {
                // Dictionary.Add throws ArgumentException if the guid is already registered.
                registeredAgents.Add(agentToRegister.Guid, agentToRegister);
            }
        }

        /// <summary>
        /// Removes the specified service agent guid in a thread safe manner
        /// </summary>
        /// <param name="agentToRemove"></param>
        public void Remove(Guid agentToRemove)
        {
            lock (mLock)
            {
                // Removing a guid that is not present does nothing.
                registeredAgents.Remove(agentToRemove);
            }           
        }

        public int ActiveServiceAgentsCount
        {
            get
            {
                return registeredAgents.Count;
            }
        }
    }
}
