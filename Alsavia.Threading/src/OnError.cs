/*
 * Error hook that takes the exception by ref, so a handler may substitute a different one.
 */
using System;

namespace Alsavia.Threading
{
    public delegate void OnErrorMethod(ref Exception e);
}
