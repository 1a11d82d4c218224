/*
 * Turns a sample set into process metrics. It groups the ProcessSample entries by owner and then
 * by process name, so that each group becomes one row. It keeps only the ten heaviest rows by CPU
 * and the ten heaviest by memory, then removes duplicates. The result is at most twenty metrics.
 * The logical core count is read once, in the constructor, and used to scale CPU for every call.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using NewRelic.ServerMonitor.Core.Providers.Cpu;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Sampling.Processes;

namespace NewRelic.ServerMonitor.Core.Aggregation.Processes
{
	internal class ProcessesMetricTransformer : IMetricTransformer
	{
		private readonly uint _logicalCoresCount;

		public ProcessesMetricTransformer(ICpusProvider cpusProvider)
		{
			_logicalCoresCount = GetLogicalCores(cpusProvider);
		}

		public IMetrics Transform(ISampleSet samples)
		{
			Contract.Requires(samples != null);
			var processSamples = samples.OfType<ProcessSample>().ToArray();

			// With no process samples, an empty Metrics is returned without any grouping.
			if (!processSamples.Any())
			{
				return new Metrics();
			}

			var metricData
				= (from d in processSamples
				   group d by d.Owner
				   into byOwner
				   from byName in byOwner.GroupBy(d => d.Name)
				   select new
				   {
					   // Instances is the number of samples in the group. StartTime and EndTime
					   // are the earliest and latest sample times in that group.
					   Instances = (uint)byName.Count(),
					   StartTime = byName.Min(d => d.Time),
					   EndTime = byName.Max(d => d.Time),
					   Name = byName.Key,
					   Owner = byOwner.Key,
					   PercentCpuTime = byName.Sum(d => d.PercentCpuTime) / _logicalCoresCount,
					   WorkingSet = byName.Sum(d => d.WorkingSet)
				   })
					.ToList();

			var topCpu
				= metricData
					.OrderByDescending(d => d.PercentCpuTime)
					.Take(10);

			var topmem
				= metricData
					.OrderByDescending(d => d.WorkingSet)
					.Take(10);
			
			// A process that is in both top-ten lists would appear twice, so rows are made unique
			// by the owner and name joined together.
			var summary 
				= topmem.Concat(topCpu)
					.DistinctBy(d => d.Owner + d.Name);

			var metrics = new Metrics();

			foreach (var d in summary)
			{
				metrics.Add(new ProcessMetric(d.Owner, d.Name, d.Instances, d.StartTime, d.EndTime, d.PercentCpuTime, d.WorkingSet));
			}

			return metrics;
		}

		private static uint GetLogicalCores(ICpusProvider cpusProvider)
		{
			var cpus = cpusProvider.GetCpus();
			// A null CPU list counts as one core, and Math.Max lifts a total of zero to one, so
			// the CPU divisor is never below one.
			var cores = cpus != null ? cpus.Sum(d => d.LogicalCores) : 1;
			cores = Math.Max(1, cores); 
			
			Contract.Assume(cores >= 1);
			return cores;
		}
	}
}
