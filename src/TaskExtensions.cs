/*
 * Lets a task be awaited with a TimeSpan timeout and cancellation by converting it to
 * milliseconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;


namespace NewRelic.ServerMonitor.Core
{
	internal static class TaskExtensions
	{
		public static bool Wait(this Task task, TimeSpan timeout, CancellationToken cancellationToken)
		{
			return task.Wait(Convert.ToInt32(timeout.TotalMilliseconds), cancellationToken);
		}
	}
}
