namespace Alsavia.Threading
{
    /// <summary>
    /// The delegate proxy context needs to invoke upon completion.
    /// </summary>
    /// <param name="p">The payload that was run</param>
    /// <param name="result">The result of the proxy run</param>
    public delegate void ControllerCallBackMethod(Payload p, object result);
}
