/*
 * Builds a read-bytes rate metric from rate samples. It spans the earliest to the latest sample
 * time and takes each sample's read bytes per second and delta.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class ReadBytesRateMetric : RateMetric
	{
		public ReadBytesRateMetric(string deviceId, IEnumerable<RateSample> samples)
			: base(deviceId, ReadWrite.Read, RateMetricType.Bytes, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(),
				samples.Select(d => d.ReadBytes.PerSecond), samples.Select(d => d.ReadBytes.Delta))
		{
		}
	}
}
