namespace Alsavia.Threading.ServiceAgentManagement
{
    public class GenericWorkResponseAgent : ServiceAgent
    {
        /// <summary>
        /// Name to put in a ServiceAgentContext. ServiceAgentManager finds the method by
        /// reflection, so renaming WorkCompletedCallback breaks callbacks without a compile error.
        /// </summary>
        public const string CallbackMethodName = "WorkCompletedCallback";

        public GenericWorkResponseAgent(ServiceAgentRegistry agentRegistry)
            : base(agentRegistry)
        {
        }

        /// <summary>
        /// The response agent for the work manager
        /// </summary>
        /// <param name="result">result of the background work</param>
        protected virtual void WorkCompletedCallback(object result)
        {
            this.OnWorkCompleted(result);
        }
    }
}
