/*
 * Turns a sample set into disk metrics. Disk samples other than "_Total" are split by kind: rate,
 * usage and latency. Each kind's AddMetrics overload adds one set of metrics per device, in
 * device-id order, and then one "All" set built over every sample of that kind. A kind with no
 * samples adds nothing. All metrics go into a single Metrics collection created here.
 */
using System.Diagnostics.Contracts;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class LogicalDiskMetricTransformer : IMetricTransformer
	{
		#region IMetricTransformer Members

		public IMetrics Transform(ISampleSet samples)
		{
			Contract.Requires(samples != null);

			var metrics = new Metrics();
			// The "_Total" instance repeats the disks' sum, so it is left out of the by-device and
			// all-device metrics alike.
			var diskSamples = samples.OfType<DiskSample>().Where(d => d.DeviceId != "_Total").ToArray();

			// The static array type picks the AddMetrics overload, so each call handles only its
			// own sample kind.
			AddMetrics(diskSamples.OfType<RateSample>().ToArray(), metrics);
			AddMetrics(diskSamples.OfType<UsageSample>().ToArray(), metrics);
			AddMetrics(diskSamples.OfType<LatencySample>().ToArray(), metrics);

			return metrics;
		}

		#endregion

		private static void AddMetrics(RateSample[] rateSamples, IMetrics metrics)
		{
			// Returning early matters: the metric constructors take Min and Max of sample times,
			// and on an empty sequence Enumerable.Min throws.
			if (!rateSamples.Any())
				return;

			// By-device metrics
			foreach (var g in rateSamples.OrderBy(d => d.DeviceId).GroupBy(d => d.DeviceId))
			{
				var deviceId = g.Key;

				metrics.Add(new WriteBytesRateMetric(deviceId, g));
				metrics.Add(new ReadBytesRateMetric(deviceId, g));

				metrics.Add(new WriteCountsRateMetric(deviceId, g));
				metrics.Add(new ReadCountsRateMetric(deviceId, g));
			}

			// All-device metrics
			const string deviceIdAll = "All";
			// The "All" metrics use the whole array, not the groups, so every sample of every
			// device counts once.
			metrics.Add(new WriteBytesRateMetric(deviceIdAll, rateSamples));
			metrics.Add(new ReadBytesRateMetric(deviceIdAll, rateSamples));

			metrics.Add(new WriteCountsRateMetric(deviceIdAll, rateSamples));
			metrics.Add(new ReadCountsRateMetric(deviceIdAll, rateSamples));

			// Only rate samples get a combined read-plus-write metric at the "All" level. There is
			// none per device.
			metrics.Add(new TotalBytesRateMetric(deviceIdAll, rateSamples));
		}

		private static void AddMetrics(UsageSample[] usageSamples, IMetrics metrics)
		{
			if (!usageSamples.Any())
				return;

			// By-device
			foreach (var g in usageSamples.OrderBy(d => d.DeviceId).GroupBy(d => d.DeviceId))
			{
				var deviceId = g.Key;

				metrics.Add(new WriteUsageMetric(deviceId, g));
				metrics.Add(new ReadUsageMetric(deviceId, g));

				// Usage, unlike rate, also gets a read-plus-write total for each device.
				metrics.Add(new TotalUsageMetric(deviceId, g));
			}

			// All-device metrics
			const string deviceIdAll = "All";
			metrics.Add(new WriteUsageMetric(deviceIdAll, usageSamples));
			metrics.Add(new ReadUsageMetric(deviceIdAll, usageSamples));

			metrics.Add(new TotalUsageMetric(deviceIdAll, usageSamples));
		}

		private static void AddMetrics(LatencySample[] responseSamples, IMetrics metrics)
		{
			if (!responseSamples.Any())
				return;

			// By-device
			foreach (var g in responseSamples.OrderBy(d => d.DeviceId).GroupBy(d => d.DeviceId))
			{
				var deviceId = g.Key;

				metrics.Add(new WriteLatencyMetric(deviceId, g));
				metrics.Add(new ReadLatencyMetric(deviceId, g));
			}

			// All-device metrics
			const string deviceIdAll = "All";
			// Latency has no combined read-plus-write metric.
			metrics.Add(new WriteLatencyMetric(deviceIdAll, responseSamples));
			metrics.Add(new ReadLatencyMetric(deviceIdAll, responseSamples));
		}
	}
}
