// Stand-in for the Enterprise Library logging block, which no registry here serves. It writes each
// message under its category through System.Diagnostics.Trace, so any trace listener receives it.
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
  public static class Logger
  {
    public static void Write(string message, string category)
    {
      Trace.WriteLine(message, category);
    }
  }
}
