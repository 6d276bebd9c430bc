/*
 * Writes log messages through the Enterprise Library logger under fixed category names; because
 * Write is marked Conditional("Test"), calls to it are dropped entirely unless the calling code is
 * compiled with Test defined.
 */
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Alsavia.Threading
{
	public class Logger
	{
		[Conditional("Test")]
		public static void Write(string message, string category)
		{
			Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(message, category);
		}
	}

	public class LoggingCategory
	{
		public static readonly string Controller = "Controller";
		public static readonly string RequestQueue = "RequestQueue";
		public static readonly string ResponseQueue = "ResponseQueue";
		public static readonly string RequestProcessor = "RequestProcessor";
		public static readonly string ResponseProcessor = "ResponseProcessor";
	}
}
