/*
 * Builds a User usage metric from CPU samples, spanning their earliest to latest Time and carrying
 * each sample's user-usage percentage.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Cpu;

namespace NewRelic.ServerMonitor.Core.Aggregation.Cpu
{
	internal class UserUsageMetric : UsageMetric
	{
		public UserUsageMetric(IEnumerable<UsageSample> samples)
			: base(UsageMetricType.User, samples.Min(d => d.Time), samples.Max(d => d.Time), samples.Select(d => d.PercentUserUsage))
		{
		}
	}
}
