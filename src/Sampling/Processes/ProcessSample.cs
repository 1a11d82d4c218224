/*
 * Holds one process's CPU percentage and working set at a sample time, together with its name and
 * owner; only the constructor sets these values.
 */
using System;

namespace NewRelic.ServerMonitor.Core.Sampling.Processes
{
	internal class ProcessSample
		: ISample
	{
		public ProcessSample(DateTime time, string name, string owner, float percentCpuTime, float workingSet)
		{
			Time = time;
			Name = name;
			Owner = owner;
			PercentCpuTime = percentCpuTime;
			WorkingSet = workingSet;
		}

		public DateTime Time { get; private set; }
		public string Name { get; private set; }
		public string Owner { get; private set; }
		public float PercentCpuTime { get; private set; }
		public float WorkingSet { get; private set; }
	}
}
