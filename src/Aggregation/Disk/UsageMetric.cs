/*
 * Base for disk utilization metrics. It keeps the count, sum, min, max and sum of squares of
 * percent values, merges them, and reports them in the same six-slot layout as rate metrics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Text;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	[ContractVerification(true)]
	internal abstract partial class UsageMetric : Metric
	{
		private float _sum;

		// standard deviation
		private float _min;
		private float _max;
		private float _squaresSum;

		protected UsageMetric(string deviceId, ReadWrite readWrite, DateTime startTime, DateTime endTime, IEnumerable<float> values)
			: base(values.UCount(), startTime, endTime, () => BuildName(deviceId, readWrite))
		{
			var array = values.ToArray();
			// With no values, min, max and both sums stay 0.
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

			base.Merge(metric);

			// A metric of another type merges only the base state.
			var other = metric as UsageMetric;
			if (other == null)
				return;

			_min = Math.Min(_min, other._min);
			_max = Math.Max(_max, other._max);

			_sum += other._sum;
			_squaresSum += other._squaresSum;
		}

		public override IEnumerable<object> AsObjects()
		{
			return new List<object>
			{
				SampleCount,
				_sum,
				0,
				_min,
				_max,
				_squaresSum
			};
		}

		private static string BuildName(string deviceId, ReadWrite readWrite)
		{
			var sb = new StringBuilder("System/Disk/");

			// Device "D:" with Write gives "System/Disk/D:/Writes/Utilization/percent". Both adds
			// no read/write segment.
			sb.Append(deviceId == "_Total" ? "All" : deviceId);

			switch (readWrite)
			{
				case ReadWrite.Read:
					sb.Append("/Reads");
					break;
				case ReadWrite.Write:
					sb.Append("/Writes");
					break;
				case ReadWrite.Both:
					break;
			}

			sb.Append("/Utilization/percent");

			return sb.ToString();
		}
	}
}
