using System;

namespace Alsavia.Threading.ServiceAgentManagement
{
    /// <summary>
    /// Object used to move the callback method around in a payload.
    /// </summary>
    public class ServiceAgentContext
    {
        private string methodToInvoke;

        #region Public Properties

        public string MethodToInvoke
        {
            get { return this.methodToInvoke; }
        }

        #endregion

        /// <summary>
        /// Only the method name is stored. ServiceAgentManager resolves it on the agent at callback
        /// time, so a wrong name shows up only then.
        /// </summary>
        public ServiceAgentContext(String methodToInvoke)
        {
            this.methodToInvoke = methodToInvoke;

        }
    }
}
