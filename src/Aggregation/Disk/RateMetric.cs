/*
 * Base for disk byte and count rate metrics. It keeps the count, rate sum, delta sum, min, max and
 * sum of squares, so metrics can be merged and reported as a positional list. The name is built
 * lazily through a delegate passed to the base class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Text;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	[ContractVerification(true)]
	internal abstract partial class RateMetric : Metric
	{
		private float _rateSum;
		private float _deltaSum;

		// standard deviation
		private float _min;
		private float _max;
		/// <summary>
		/// Together with the sum and count this gives the spread. For example, rates 2 and 4 give
		/// sum 6, squares 20 and count 2, so the variance is 20/2 - 3² = 1.
		/// </summary>
		private float _squaresSum;

		protected RateMetric(string deviceId, ReadWrite readWrite, RateMetricType type, DateTime startTime, DateTime endTime, IEnumerable<float> rates, IEnumerable<float> deltas)
			: base(rates.UCount(), startTime, endTime, () => BuildName(deviceId, readWrite, type))
		{
			var array = rates.ToArray();
			// With no rates every field stays 0, and deltas are not read.
			if (!array.Any())
				return;

			_min = array.Min();
			_max = array.Max();
			_rateSum = array.Sum();
			_deltaSum = deltas.Sum();
			_squaresSum = array.SumOfSquares();
		}

		public override void Merge(Metric metric)
		{
			Contract.Requires(metric != null);

			base.Merge(metric);

			// A metric of another type merges only the base state.
			var other = metric as RateMetric;
			if (other == null)
				return;

			_min = Math.Min(_min, other._min);
			_max = Math.Max(_max, other._max);

			_rateSum += other._rateSum;
			_deltaSum += other._deltaSum;
			_squaresSum += other._squaresSum;
		}

		public override IEnumerable<object> AsObjects()
		{
			// Positions are fixed: count, rate sum, delta sum, min, max, sum of squares.
			return new List<object>
			{
				SampleCount,
				_rateSum,
				_deltaSum,
				_min,
				_max,
				_squaresSum
			};
		}

		private static string BuildName(string deviceId, ReadWrite readWrite, RateMetricType type)
		{
			var sb = new StringBuilder("System/Disk/");

			// Device "C:" with Read and Bytes gives "System/Disk/C:/Reads/bytes/sec". "_Total"
			// with Both and Counts gives "System/Disk/All/count/sec".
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

			switch (type)
			{
				case RateMetricType.Bytes:
					sb.Append("/bytes");
					break;
				case RateMetricType.Counts:
					sb.Append("/count");
					break;
			}

			sb.Append("/sec");

			return sb.ToString();
		}
	}
}
