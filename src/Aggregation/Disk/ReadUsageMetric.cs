/*
 * Builds a read utilization metric from usage samples. It spans their earliest to latest time and
 * takes each sample's read usage percent.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class ReadUsageMetric : UsageMetric
	{
		public ReadUsageMetric(string deviceId, IEnumerable<UsageSample> samples)
			: base(deviceId, ReadWrite.Read, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(),
				samples.Select(d => d.PercentReadUsage))
		{
		}
	}
}
