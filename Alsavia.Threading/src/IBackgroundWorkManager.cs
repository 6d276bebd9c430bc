/*
 * Contract for a background manager that queues payloads, runs them on worker threads, and reports
 * errors, successes, queue lengths and timing through events. Callers Start it, submit work with
 * SubmitPayload, and Stop or Dispose it. The response processor has its own start and stop pair.
 * WorkManager treats a false SubmitPayload result as a refusal at the MaxPayloads cap.
 */
using OblaVo.CommonStructures;
using Alsavia.Threading.Processor;
using Alsavia.Threading.ServiceAgentManagement;

namespace Alsavia.Threading
{
    /// <summary>
    /// Interface defined to work with multi-threaded processors
    /// </summary>
    public interface IBackgroundWorkManager
    {
        event ErrorEventHandler Error;
        event SuccessEventHandler Success;
        event QueueLengthChangeEventHandler RequestQueueLengthChange;
        event QueueLengthChangeEventHandler ResponseQueueLengthChange;
        event ProcessedPayloadsEventHandler ProcessedPayloads;
        event ProcessingTimeEventHandler ProcessingTime;
        int RequestQueueLength { get; }
        int ResponseQueueLength { get; }
        int CurrentPayloads { get; }
        ControllerState State { get; }
        int MaxBackgroundThreads { get; set; }
        int MaxPayloads { get; set; }
        void Start();
        void Stop();
        bool SubmitPayload(Payload p);
        void StartResponseProcessor();
        void StopResponseProcessor();
        void Dispose();
    }
}
