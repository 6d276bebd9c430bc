/*
 * Delivers a result to a registered service agent by reflection. It finds the agent by the
 * payload's guid, looks up the public or non-public instance method named in the payload's
 * callback context, and invokes it with the result as its only argument.
 */
using System;
using System.Reflection;

namespace Alsavia.Threading.ServiceAgentManagement
{
    public class ServiceAgentManager
    {
        private readonly ServiceAgentRegistry mAgentRegistry;
        public ServiceAgentManager(ServiceAgentRegistry registry)
        {
            mAgentRegistry = registry;
        }

        public void PerformCallback(Payload payload, object result, OnErrorMethod errorMethod)
        {
            ServiceAgent agentToPerform = mAgentRegistry.Find(payload.ServiceAgentGuid);
            // An unregistered agent is reported as an exception through errorMethod rather than
            // thrown.
            if (agentToPerform == null)
            {
                var ex = new Exception("ServiceAgent is not registered with the ServiceAgentRegistry");
                errorMethod(ref ex);
                return;
            }
            String methodName = payload.CallBackMethod.MethodToInvoke;
            var callback = agentToPerform.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            var invokeResult = callback.Invoke(agentToPerform, new object[] { result });
            // If the callback itself returns an Exception, that exception is also passed to
            // errorMethod.
            if (invokeResult is Exception)
            {
                var e = invokeResult as Exception;
                errorMethod(ref e);
            }
        }
    }
}
