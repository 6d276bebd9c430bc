/*
 * Handler signature for error events; WorkManager relays these from both work paths.
 */
namespace Alsavia.Threading
{
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs args);
}
