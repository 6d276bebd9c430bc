/*
 * Hook that receives a single Payload, for reporting its processing time.
 */
namespace Alsavia.Threading
{
    public delegate void OnProcessingTimeMethod(Payload p);
}
