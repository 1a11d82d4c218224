/*
 * Builds a CPU usage metric from a series of percentage samples. It keeps the minimum, maximum,
 * sum and sum of squares, so that Merge can combine two metrics and AsObjects can emit them as one
 * fixed-order row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics.Contracts;

namespace NewRelic.ServerMonitor.Core.Aggregation.Cpu
{
	internal abstract class UsageMetric
		: Metric
	{
		protected UsageMetric(UsageMetricType type, DateTime startTime, DateTime endTime, IEnumerable<float> values)
			: base(values.UCount(), startTime, endTime, () => BuildName(type))
		{
			var array = values.ToArray();
			// With no values, the four statistics keep their default of zero and only the base
			// fields are set.
			if (!array.Any())
				return;

			_min = array.Min();
			_max = array.Max();
			_sum = array.Sum();
			_squaresSum = array.SumOfSquares();
		}

		public override void Merge(Metric metric)
		{
			Contract.Requires(metric != null);

			// base.Merge runs for any Metric, but the statistics are combined only when the other
			// metric is also a UsageMetric.
			base.Merge(metric);

			var cpuUsage = metric as UsageMetric;
			if (cpuUsage == null)
				return;

			_min = Math.Min(_min, cpuUsage._min);
			_max = Math.Max(_max, cpuUsage._max);
			_sum += cpuUsage._sum;
			_squaresSum += cpuUsage._squaresSum;
		}

		public override IEnumerable<object> AsObjects()
		{
			// The row holds, in order: count, sum, a constant 0, min, max and sum of squares.
			return new List<object>()
				{
					SampleCount,
					_sum,
					0,
					_min,
					_max,
					_squaresSum
				};
		}

		private static string BuildName(UsageMetricType type)
		{
			var builder = new StringBuilder("System/CPU/");
			// System yields "System/CPU/System/percent", and a type matched by neither case yields
			// "System/CPU//percent".
			switch (type)
			{
				case UsageMetricType.System:
					builder.Append("System");
					break;
				case UsageMetricType.User:
					builder.Append("User");
					break;
			}

			builder.Append("/percent");
			return builder.ToString();
		}

		private float _sum;
		private float _min;
		private float _max;
		private float _squaresSum;
	}
}
