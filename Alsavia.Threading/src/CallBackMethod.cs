namespace Alsavia.Threading
{
    /// <summary>
    /// The delegate proxy context needs to invoke upon completion.
    /// </summary>
    /// <param name="result">The result of the proxy run</param>
    public delegate void CallBackMethod(object result);
}
