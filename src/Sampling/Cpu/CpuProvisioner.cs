/*
 * Takes one CPU sample per call: it reads the provider's CPUs, uses only the first, and wraps its
 * privileged and user percentages with the given time in a single-item sample set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

using log4net;

using NewRelic.ServerMonitor.Core.Providers.Cpu;
using NewRelic.ServerMonitor.Core.Diagnostics;


namespace NewRelic.ServerMonitor.Core.Sampling.Cpu
{
	internal sealed class CpuProvisioner : IProvisioner
	{
		private static readonly ILog s_log = DI.GetLogger<CpuProvisioner>();

		private readonly ICpusProvider _provider;

		#region Constructors

		public CpuProvisioner(ICpusProvider provider)
		{
			Contract.Requires(provider != null);

			_provider = provider;
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Disposing the provisioner also disposes the provider it was given.
		/// </summary>
		public void Dispose() { _provider.Dispose(); }

		#endregion

		#region IProvisioner

		public ISampleSet TakeSamples(DateTime time)
		{
			var cpus = _provider.GetCpus();
			// A missing CPU list, an empty list or missing stats each return null, meaning no
			// sample for this time.
			if (cpus == null) return null;
			var cpu = cpus.FirstOrDefault();
			if (cpu == null) return null;
			var stats = cpu.GetStats();
			if (stats == null) return null;

			s_log.SampledHeader(() => String.Format("CPU sample taken - System%: {0}  User%: {1}",
				stats.PercentPrivilegedTime, stats.PercentUserTime));

			var samples =
				new List<UsageSample> { new UsageSample(time, stats.PercentPrivilegedTime, stats.PercentUserTime) };

			return new SampleSet(samples);
		}

		#endregion
	}
}
