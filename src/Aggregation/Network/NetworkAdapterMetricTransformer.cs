using System.Linq;
using JetBrains.Annotations;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Sampling.Network;

namespace NewRelic.ServerMonitor.Core.Aggregation.Network
{
	/// <summary>Transforms a collection of samples into a network adapter metric.</summary>
	internal class NetworkAdapterMetricTransformer : IMetricTransformer
	{
		#region Implementation of IMetricTransformer

		/// <summary>Transforms the specified samples.</summary>
		/// <param name="samples">The samples.</param>
		/// <returns>An number reprenting the metric transformed.</returns>
		public IMetrics Transform([NotNull] ISampleSet samples)
		{
			// Samples that are not RateSample are silently dropped. The array stops repeated
			// enumeration, because each metric constructor reads the group several times.
			var rateSamples = samples.OfType<RateSample>()
				.ToArray();
			var metrics = new Metrics();

			// GroupBy never yields an empty group, which keeps the Min and Max calls in the metric
			// constructors from throwing. An empty sample set gives an empty Metrics result.
			foreach (var adapterSamples in rateSamples.GroupBy(s => s.Adapter))
			{
				// bytes
				// Each adapter adds nine metrics: bytes, packets and errors, each split into
				// total, transmitted and received.
				metrics.Add(new TotalBytesRateMetric(adapterSamples.Key, adapterSamples));
				metrics.Add(new TxBytesRateMetric(adapterSamples.Key, adapterSamples));
				metrics.Add(new RxBytesRateMetric(adapterSamples.Key, adapterSamples));

				// packets
				metrics.Add(new TotalPacketsRateMetric(adapterSamples.Key, adapterSamples));
				metrics.Add(new TxPacketsRateMetric(adapterSamples.Key, adapterSamples));
				metrics.Add(new RxPacketsRateMetric(adapterSamples.Key, adapterSamples));

				// error
				metrics.Add(new TotalErrorsRateMetric(adapterSamples.Key, adapterSamples));
				metrics.Add(new TxErrorsRateMetric(adapterSamples.Key, adapterSamples));
				metrics.Add(new RxErrorsRateMetric(adapterSamples.Key, adapterSamples));
			}
			// Returned even when no rate samples were present, so callers get an empty collection
			// rather than null.
			return metrics;
		}

		#endregion
	}
}
