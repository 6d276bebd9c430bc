/*
 * Handler signature for success events, carrying the result in SuccessEventArgs.
 */
namespace Alsavia.Threading
{
    public delegate void SuccessEventHandler(object sender, SuccessEventArgs args);
}
