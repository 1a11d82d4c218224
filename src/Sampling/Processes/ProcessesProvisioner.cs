/*
 * Takes one sample per process from the provider, keeping name, owner, CPU percentage and working
 * set, and returns them as a sample set. It warns when the pass has run more than 15 seconds past
 * the given time. Disposing it disposes the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NewRelic.ServerMonitor.Core.Providers.Processes;

namespace NewRelic.ServerMonitor.Core.Sampling.Processes
{
	internal sealed class ProcessesProvisioner
		: IProvisioner
	{
		private readonly IProcessesProvider _provider;

		public ProcessesProvisioner(IProcessesProvider provider)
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
			var enumerableList = _provider.GetProcesses();
			if (enumerableList == null)
				return null;

			// The sequence is materialised once, so the count log and the loop see the same
			// processes and the provider's sequence is not enumerated twice.
			var processList = enumerableList.ToList();

			s_log.SampledHeader(() => string.Format("Process samples were taken [{0}]", processList.UCount()));

			var samples = new List<ProcessSample>();
			foreach (var process in processList)
			{
				var stats = process.GetStats();
				if (stats != null)
					samples.Add(new ProcessSample(time, process.Name, process.Owner, stats.PercentProcessorTime, stats.WorkingSet));
			}

			// Elapsed time is measured against UtcNow, so time must be in UTC for this 15-second
			// check to mean anything.
			if (DateTime.UtcNow - time > TimeSpan.FromSeconds(15d))
			{
				s_log.Warn("Process sampling is taking over 15 seconds.");
				s_log.Debug(string.Format("More specifically, it is taking {0}.", (DateTime.UtcNow - time).TotalSeconds));
			}

			return new SampleSet(samples);
		}

		#endregion

		private static readonly ILog s_log = DI.GetLogger<ProcessesProvisioner>();
	}
}
