/*
 * Success hook; ResponseProcessor passes it every result that is not an exception.
 */
namespace Alsavia.Threading
{
    public delegate void OnSuccessMethod(object o);
}
