/*
 * Holds one CPU reading: when it was taken and its privileged and user percentages, set only by
 * the constructor.
 */
using System;


namespace NewRelic.ServerMonitor.Core.Sampling.Cpu
{
	internal class UsageSample
		: ISample
	{
		public UsageSample(DateTime time, float percentPrivilegedUsage, float percentUserUsage)
		{
			Time = time;
			PercentPrivilegedUsage = percentPrivilegedUsage;
			PercentUserUsage = percentUserUsage;
		}

		#region Properties

		public float PercentPrivilegedUsage { get; private set; }
		public float PercentUserUsage { get; private set; }
		public DateTime Time { get; private set; }

		#endregion
	}
}
