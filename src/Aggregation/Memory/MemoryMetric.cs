/*
 * Summarises one selected physical memory value across samples into a min, max, sum and sum of
 * squares. It merges these with other memory metrics and emits them in the same six-slot layout as
 * the disk latency metrics.
 */
using NewRelic.ServerMonitor.Core.Sampling.Memory;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.Aggregation.Memory
{
	internal abstract class MemoryMetric : Metric
	{
		private ulong _min;
		private ulong _max;
		private ulong _sum;
		private float _squaresSum;

		protected MemoryMetric(IEnumerable<MemorySample> samples, Func<MemorySample, ulong> selector, Func<string> nameFunc)
			: base(samples, nameFunc)
		{
			if (!samples.Any())
				return;

			var values = samples.Select(selector).ToArray();

			_min = values.Min();
			_max = values.Max();
			_sum = values.Sum();
			// Squares are accumulated as float, while min, max and sum stay ulong.
			_squaresSum = values.Select(Convert.ToSingle).SumOfSquares();
		}

		public override void Merge(Metric metric)
		{
			Contract.Requires(metric != null);

			base.Merge(metric);

			var other = metric as MemoryMetric;
			if (other == null)
				return;

			_min = Math.Min(_min, other._min);
			_max = Math.Max(_max, other._max);
			_sum = _sum.CheckedAdd(other._sum);
			_squaresSum = _squaresSum + other._squaresSum;
		}

		public override IEnumerable<object> AsObjects()
		{
			// The third slot is always 0 here, filling the position that holds bytes in the
			// latency layout.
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
	}
}
