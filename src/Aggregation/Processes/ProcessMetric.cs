/*
 * Represents one sample of all instances of a process, grouped by owner and process name. Its name
 * comes from BuildName, which is given to the base class as a delegate. Merge adds another
 * sample's CPU, working set and instance count to this one, and AsObjects writes the values out as
 * a fixed six-slot row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace NewRelic.ServerMonitor.Core.Aggregation.Processes
{
	internal sealed class ProcessMetric : Metric
	{
		/// <summary>
		/// The sum of the per-core CPU percentages of every merged sample.
		/// </summary>
		private float _percentCpuTime;
		private float _workingSet;
		private uint _instances;

		/// <summary>
		/// One metric stands for one sample of all the instances of a process name.
		/// </summary>
		public ProcessMetric(string owner, string name, uint instances, DateTime startTime, DateTime endTime, float percentCpuTime, float workingSet)
			: base(1, startTime, endTime, () => BuildName(owner, name))
		{
			_instances = instances;
			_percentCpuTime = percentCpuTime;
			_workingSet = workingSet;
		}

		internal float PercentCpuTime
		{
			get { return _percentCpuTime; }
		}

		public override void Merge(Metric metric)
		{
			Contract.Requires(metric != null);

			// The base class merges its own part first. A metric that is not a ProcessMetric stops
			// after that step and leaves the process totals unchanged.
			base.Merge(metric);
			var processMetric = metric as ProcessMetric;

			if (processMetric == null)
			{
				return;
			}

			_percentCpuTime += processMetric.PercentCpuTime;
			_workingSet += processMetric._workingSet;
			_instances += processMetric._instances;
		}

		public override IEnumerable<object> AsObjects()
		{
			// The slots are: sample count, CPU, working set, two zero slots, then the instance
			// count.
			return new List<object>
			{
				SampleCount,
				_percentCpuTime,
				_workingSet,
				0,
				0,
				_instances
			};
		}

		private static string BuildName(string owner, string processName)
		{
			var nameBuilder = new System.Text.StringBuilder("ProcessSamples/");

			// An empty owner becomes "Unknown", so owner "" and process "svchost" give
			// "ProcessSamples/Unknown/svchost".
			nameBuilder.Append(owner == "" ? "Unknown" : owner);
			nameBuilder.Append("/");
			nameBuilder.Append(processName);

			return nameBuilder.ToString();
		}
	}
}
