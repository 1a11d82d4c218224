/*
 * Adds two ulong values. On overflow it writes a trace warning and returns ulong.MaxValue instead
 * of throwing.
 */
using System;
using System.Diagnostics;

namespace NewRelic.ServerMonitor.Core
{
	internal static class MathExtensions
	{
		public static ulong CheckedAdd(this ulong lhs, ulong rhs)
		{
			try
			{
				return checked(lhs + rhs);
			}
			catch (OverflowException e)
			{
				Trace.TraceWarning(e.ToString());
				return ulong.MaxValue;
			}
		}
	}
}
