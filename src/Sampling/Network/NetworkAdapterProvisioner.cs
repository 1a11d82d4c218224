/*
 * Samples network traffic for each adapter the provider returns, reading its rate and delta stats
 * into a RateSample stamped with the given time. It then appends an "All" sample that sums every
 * per-adapter field, and returns all of them as one sample set. Disposing it disposes the adapters
 * provider it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NewRelic.ServerMonitor.Core.Providers.Networking;

namespace NewRelic.ServerMonitor.Core.Sampling.Network
{
	internal sealed class NetworkAdapterProvisioner
		: IProvisioner
	{
		private readonly IAdaptersProvider _provider;

		public NetworkAdapterProvisioner(IAdaptersProvider provider)
		{
			_provider = provider;
		}

		public void Dispose()
		{
			_provider.Dispose();
		}

		#region IProvisioner

		public ISampleSet TakeSamples(DateTime time)
		{
			var adapters = _provider.GetAdapters();

			// A null adapter list gives no set at all, which differs from the empty set returned
			// when adapters exist but none report stats.
			if (adapters == null)
				return null;

			var deltas = new List<RateSample>();
			foreach (var adapter in adapters)
			{
				var stats = adapter.GetStats();
				// Adapters whose stats are null are skipped and do not count toward the total.
				if (stats != null)
				{
					s_log.SampledHeader(() => string.Format("Network sample taken for [{0}]", adapter.FriendlyName));
					s_log.SampledDetail(() => string.Format("   Rx B/s: {0}", stats.RxBytesPerSec));
					s_log.SampledDetail(() => string.Format("   Tx B/s: {0}", stats.TxBytesPerSec));
					deltas.Add(new RateSample(time, adapter.FriendlyName,
						new RateSamplePart(stats.RxBytesPerSec, stats.RxBytesDelta),
						new RateSamplePart(stats.TxBytesPerSec, stats.TxBytesDelta),
						new RateSamplePart(stats.RxPacketsPerSec, stats.RxPacketsDelta),
						new RateSamplePart(stats.TxPacketsPerSec, stats.TxPacketsDelta),
						new RateSamplePart(stats.RxErrorsPerSec, stats.RxErrorsDelta),
						new RateSamplePart(stats.TxErrorsPerSec, stats.TxErrorsDelta)));
				}
			}

			// Aggregate without a seed throws on an empty sequence, so the total is added only
			// when at least one adapter sample exists. All sums are computed before Add runs, so
			// the list is not changed while it is read. For example, two adapters receiving 100
			// and 50 B/s give an "All" Rx rate of 150.
			if (deltas.Any())
				deltas.Add(new RateSample(time, "All",
					new RateSamplePart(deltas.Select(d => d.RxBytes.PerSecond).Aggregate((total, d) => total + d),
					deltas.Select(d => d.RxBytes.Delta).Aggregate((total, d) => total + d)),
					new RateSamplePart(deltas.Select(d => d.TxBytes.PerSecond).Aggregate((total, d) => total + d),
					deltas.Select(d => d.TxBytes.Delta).Aggregate((total, d) => total + d)),
					new RateSamplePart(deltas.Select(d => d.RxPackets.PerSecond).Aggregate((total, d) => total + d),
					deltas.Select(d => d.RxPackets.Delta).Aggregate((total, d) => total + d)),
					new RateSamplePart(deltas.Select(d => d.TxPackets.PerSecond).Aggregate((total, d) => total + d),
					deltas.Select(d => d.TxPackets.Delta).Aggregate((total, d) => total + d)),
					new RateSamplePart(deltas.Select(d => d.RxErrors.PerSecond).Aggregate((total, d) => total + d),
					deltas.Select(d => d.RxErrors.Delta).Aggregate((total, d) => total + d)),
					new RateSamplePart(deltas.Select(d => d.TxErrors.PerSecond).Aggregate((total, d) => total + d),
					deltas.Select(d => d.TxErrors.Delta).Aggregate((total, d) => total + d))));

			return new SampleSet(deltas);
		}

		#endregion

		private static readonly ILog s_log = DI.GetLogger<NetworkAdapterProvisioner>();
	}
}
