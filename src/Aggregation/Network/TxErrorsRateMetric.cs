/*
 * Defines per-adapter network rate metrics, each built from one adapter's RateSample sequence.
 * Every constructor passes the RateMetric base the adapter name, a metric type, a direction, the
 * earliest and latest sample Time as the covered span, and two projected sequences of per-second
 * rates and deltas. Transmitted and received variants read the Tx or Rx counters, and the total
 * variant adds both.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Network;

namespace NewRelic.ServerMonitor.Core.Aggregation.Network
{
	/// <summary>The sample reading for errors rate for the the tx network interface.</summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "For our purpose this is okay.")]
	internal class TxErrorsRateMetric : RateMetric
	{
		/// <summary>
		/// Min and Max enumerate samples right away, while both Select projections stay lazy until
		/// the base class reads them, so samples is walked more than once.
		/// NetworkAdapterMetricTransformer supplies one GroupBy group per adapter, and a group
		/// always holds at least one sample.
		/// </summary>
		public TxErrorsRateMetric(string adapter, IEnumerable<RateSample> samples)
			: base(adapter, RateMetricType.Errors, TxRx.Transmitted, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.TxErrors.PerSecond), samples.Select(d => d.TxErrors.Delta))
		{
		}
	}

	/// <summary>The sample reading for packets rate for the the tx network interface.</summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "For our purpose this is okay.")]
	internal class TxPacketsRateMetric : RateMetric
	{
		/// <summary>
		/// Same shape as TxErrorsRateMetric but reads the transmitted packet counters.
		/// </summary>
		public TxPacketsRateMetric(string adapter, IEnumerable<RateSample> samples)
			: base(adapter, RateMetricType.Packets, TxRx.Transmitted, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.TxPackets.PerSecond), samples.Select(d => d.TxPackets.Delta))
		{
		}
	}

	/// <summary>
	/// Received counterpart of TxBytesRateMetric: it reads RxBytes and is tagged TxRx.Received.
	/// </summary>
	internal class RxBytesRateMetric : RateMetric
	{
		public RxBytesRateMetric(string adapter, IEnumerable<RateSample> samples)
			: base(adapter, RateMetricType.Bytes, TxRx.Received, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.RxBytes.PerSecond), samples.Select(d => d.RxBytes.Delta))
		{
		}
	}

	/// <summary>The sample reading for bytes (rx + tx) rate for the the tx &amp; rx network interface.</summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "For our purpose this is okay.")]
	internal class TotalBytesRateMetric : RateMetric
	{
		/// <summary>
		/// Rx and Tx are added per sample; for example, a sample with RxBytes.PerSecond 100 and
		/// TxBytes.PerSecond 50 yields 150, and its deltas are summed the same way.
		/// </summary>
		public TotalBytesRateMetric(string adapter, IEnumerable<RateSample> samples)
			: base(adapter, RateMetricType.Bytes, TxRx.Both, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.RxBytes.PerSecond + d.TxBytes.PerSecond), samples.Select(d => d.RxBytes.Delta + d.TxBytes.Delta))
		{
		}
	}

	/// <summary>The sample reading for bytes rate for the the tx network interface.</summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "For our purpose this is okay.")]
	internal class TxBytesRateMetric : RateMetric
	{
		/// <summary>
		/// Reads only the TxBytes counters and is tagged TxRx.Transmitted.
		/// </summary>
		public TxBytesRateMetric(string adapter, IEnumerable<RateSample> samples)
			: base(adapter, RateMetricType.Bytes, TxRx.Transmitted, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.TxBytes.PerSecond), samples.Select(d => d.TxBytes.Delta))
		{
		}
	}
}
