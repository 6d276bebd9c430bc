/*
 * Carries an exception that Error handlers may read or replace.
 */
using System;

namespace Alsavia.Threading
{
	public class ErrorEventArgs : EventArgs
	{
		public Exception Exception { get; set; }
		
		public ErrorEventArgs(Exception ex)
		{
			Exception = ex;
		}
	}
}
