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
				var totalBytesMetric = new TotalBytesRateMetric(adapterSamples.Key, adapterSamples);
				// Each adapter adds nine metrics: bytes, packets and errors, each split into
				// total, transmitted and received.
				metrics.Add(totalBytesMetric);

				var txBytesMetric = new TxBytesRateMetric(adapterSamples.Key, adapterSamples);
				metrics.Add(txBytesMetric);

				var rxBytesMetric = new RxBytesRateMetric(adapterSamples.Key, adapterSamples);
				metrics.Add(rxBytesMetric);

				// packets
				var totalPacketsMetric = new TotalPacketsRateMetric(adapterSamples.Key, adapterSamples);
				metrics.Add(totalPacketsMetric);

				var txPacketsMetric = new TxPacketsRateMetric(adapterSamples.Key, adapterSamples);
				metrics.Add(txPacketsMetric);

				var rxPacketsMetric = new RxPacketsRateMetric(adapterSamples.Key, adapterSamples);
				metrics.Add(rxPacketsMetric);

				// error
				var totalErrorsMetric = new TotalErrorsRateMetric(adapterSamples.Key, adapterSamples);
				metrics.Add(totalErrorsMetric);

				var txErrorsMetric = new TxErrorsRateMetric(adapterSamples.Key, adapterSamples);
				metrics.Add(txErrorsMetric);

				var rxErrorsMetric = new RxErrorsRateMetric(adapterSamples.Key, adapterSamples);
				metrics.Add(rxErrorsMetric);
			}
			// Returned even when no rate samples were present, so callers get an empty collection
			// rather than null.
			return metrics;
		}

		#endregion
	}
}
