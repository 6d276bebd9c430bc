/*
 * Carries a single integer counter value, such as a queue length.
 */
using System;

namespace Alsavia.Threading
{
	public class PerformanceCounterEventArgs : EventArgs
	{
		public int Value { get; set; }
		
		public PerformanceCounterEventArgs(int value)
		{
			Value = value;
		}
	}
}
