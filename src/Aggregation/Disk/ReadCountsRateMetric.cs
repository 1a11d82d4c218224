/*
 * Builds a read-count rate metric from rate samples. It spans their earliest to latest time and
 * takes each sample's read counts per second and delta.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class ReadCountsRateMetric : RateMetric
	{
		public ReadCountsRateMetric(string deviceId, IEnumerable<RateSample> samples)
			: base(deviceId, ReadWrite.Read, RateMetricType.Counts, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(),
				samples.Select(d => d.ReadCounts.PerSecond), samples.Select(d => d.ReadCounts.Delta))
		{
		}
	}
}
