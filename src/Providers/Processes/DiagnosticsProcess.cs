/*
 * Computes a process's CPU percentage and working set from the difference between the samples
 * taken on two successive GetStats calls, so an instance must be kept and polled repeatedly. The
 * first call only stores a baseline and returns null.
 */
using System;
using System.Diagnostics;
using System.Threading;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.Providers.Processes
{
	public class ProcessStats
	{
		public float PercentProcessorTime { get; set; }
		public ulong WorkingSet { get; set; }
	}

	internal class DiagnosticsProcess : IProcess
	{
		private static readonly ILog s_log = DI.GetLogger<DiagnosticsProcess>();
		/// <summary>
		/// Starts with TimeStamp 0, which marks that no baseline exists yet.
		/// </summary>
		private StatsMemento _lastStatsMemento = new StatsMemento();

		private class StatsMemento
		{
			public long CpuTime { get; set; }
			public long TimeStamp { get; set; }
		}

		public DiagnosticsProcess(uint processId, string name, string owner)
		{
			ProcessId = processId;
			Name = name;
			Owner = owner;
		}

		public uint ProcessId { get; private set; }
		public string Name { get; private set; }
		public string Owner { get; private set; }

		public ProcessStats GetStats()
		{
			try
			{
				return QueryStatsInternal();
			}
			catch (Exception ex)
			{
				s_log.InfoExt(() => "Failed to query process stats", ex);
			}
			return null;
		}

		private ProcessStats QueryStatsInternal()
		{
			using (var result = Process.GetProcessById((int)ProcessId))
			{
				var statsMemento = new StatsMemento
				{
					TimeStamp = DateTime.UtcNow.Ticks,
					CpuTime = result.TotalProcessorTime.Ticks
				};

				// Swapped atomically so that two concurrent calls each measure against a different
				// earlier sample.
				var lastMemento = Interlocked.Exchange(ref _lastStatsMemento, statsMemento);
				if (lastMemento.TimeStamp == 0 || statsMemento.TimeStamp == 0 || statsMemento.TimeStamp == lastMemento.TimeStamp)
					return null;

				// Ratio of CPU ticks to wall-clock ticks: 5,000,000 CPU ticks over 10,000,000
				// elapsed ticks gives 0.5, reported as 50. CPU time counts all threads, so a
				// process busy on two cores can show about 200.
				var percentProcessorTime = (statsMemento.CpuTime - lastMemento.CpuTime) * 1f / ((statsMemento.TimeStamp - lastMemento.TimeStamp) * 1f) * 100;
				return new ProcessStats
				{
					PercentProcessorTime = percentProcessorTime,
					WorkingSet = (ulong)result.WorkingSet64
				};
			}
		}
	}
}
