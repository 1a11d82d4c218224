/*
 * Builds a read-direction latency metric for one device, taking the time window from the earliest
 * and latest sample and each sample's read count, time and bytes.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class ReadLatencyMetric : LatencyMetric
	{
		public ReadLatencyMetric(string deviceId, IEnumerable<LatencySample> samples)
			: base(deviceId, ReadWrite.Read
				, samples.Select(d => d.Time).Min()
				, samples.Select(d => d.Time).Max()
				, samples.Select(d => d.Reads.Count)
				, samples.Select(d => d.Reads.TotalTime)
				, samples.Select(d => d.Reads.Bytes))
		{
		}
	}
}
