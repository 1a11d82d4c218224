/*
 * Aggregates disk I/O latency for one device and direction into a count, total time, bytes, min,
 * max and sum of squares. These values can be merged across intervals and are emitted as a
 * six-value list. The name is built lazily from the device id and direction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Text;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal abstract partial class LatencyMetric : Metric
	{
		private float _sum;
		private float _bytes;
		private float _min;
		private float _max;
		private float _squaresSum;

		/// <summary>
		/// The sample count is the number of I/O operations, not of samples, since nothing upstream
		/// averages the totals.
		/// </summary>
		protected LatencyMetric(string deviceId, ReadWrite readWrite, DateTime startTime, DateTime endTime, IEnumerable<uint> counts, IEnumerable<float> totalTimes, IEnumerable<float> bytes)
			: base(counts.Sum(), startTime, endTime, () => BuildName(deviceId, readWrite))
		{
			var array = totalTimes.ToArray();
			// With no timing values the statistics stay zero, while the count and time window set
			// by the base still apply.
			if (!array.Any())
				return;

			_min = array.Min();
			_max = array.Max();
			_sum = array.Sum();
			_bytes = bytes.Sum();
			_squaresSum = array.SumOfSquares();
		}

		public override void Merge(Metric metric)
		{
			Contract.Requires(metric != null);

			base.Merge(metric);

			// A metric that is not a latency metric contributes only its count and time window,
			// through the base merge.
			var other = metric as LatencyMetric;
			if (other == null)
				return;

			_min = Math.Min(_min, other._min);
			_max = Math.Max(_max, other._max);
			_sum += other._sum;
			_bytes += other._bytes;
			_squaresSum += other._squaresSum;
		}

		public override IEnumerable<object> AsObjects()
		{
			return new List<object>
			{
				SampleCount,
				_sum,
				_bytes,
				_min,
				_max,
				_squaresSum
			};
		}

		private static string BuildName(string deviceId, ReadWrite readWrite)
		{
			var builder = new StringBuilder("System/Disk/");

			// Example: device "C:" with Read gives "System/Disk/C:/Reads", and "_Total" with Both
			// gives "System/Disk/All".
			builder.Append(deviceId == "_Total" ? "All" : deviceId);

			switch (readWrite)
			{
				case ReadWrite.Read:
					builder.Append("/Reads");
					break;
				case ReadWrite.Write:
					builder.Append("/Writes");
					break;
				case ReadWrite.Both:
					break;
			}

			return builder.ToString();
		}
	}
}
