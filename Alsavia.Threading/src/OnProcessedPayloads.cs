/*
 * Parameterless notification delegate for processed payloads; it passes no data.
 */
namespace Alsavia.Threading
{
    public delegate void OnProcessedPayloadsMethod();
}
