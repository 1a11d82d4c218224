/*
 * Base for aggregated metrics: it records a sample count and time window, resolves the name and
 * optional scope lazily, and widens the count and window when another metric is merged in.
 * Subclasses add their own statistics and output layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling;

namespace NewRelic.ServerMonitor.Core
{
	internal abstract class Metric : IMetric
	{
		private readonly Lazy<string> _nameLazy;
		private readonly Lazy<string> _scopeLazy;

		protected Metric(IEnumerable<ISample> samples, Func<string> nameFunc, Func<string> scopeFunc = null)
		{
			Contract.Requires(samples != null);
			Contract.Requires(nameFunc != null);

			SampleCount = samples.UCount();
			// The sample sequence must be non-empty, because Min and Max over DateTime throw on an
			// empty sequence.
			StartTime = samples.Min(s => s.Time);
			EndTime = samples.Max(s => s.Time);

			_nameLazy = new Lazy<string>(nameFunc);

			if(scopeFunc != null)
				_scopeLazy = new Lazy<string>(scopeFunc);
		}

		protected Metric(uint sampleCount, DateTime startTime, DateTime endTime, Func<string> nameFunc, Func<string> scopeFunc = null)
		{
			Contract.Requires(nameFunc != null);

			SampleCount = sampleCount;
			StartTime = startTime;
			EndTime = endTime;

			_nameLazy = new Lazy<string>(nameFunc);

			if(scopeFunc != null)
				_scopeLazy = new Lazy<string>(scopeFunc);
		}

		public uint SampleCount { get; private set; }
		public DateTime StartTime { get; private set; }
		public DateTime EndTime { get; private set; }
		
		public string Name { get { return _nameLazy.Value; } }
		/// <summary>
		/// Scope is null when no scope factory was given; the name and scope factories each run at
		/// most once, on first read.
		/// </summary>
		public virtual string Scope { get { return _scopeLazy != null ? _scopeLazy.Value : null; } }

		public abstract IEnumerable<object> AsObjects();

		public virtual void Merge(Metric metric)
		{
			Contract.Requires(metric != null);

			SampleCount += metric.SampleCount;
			// Example: a window of 10:00–10:01 merged with one of 09:59–10:00 gives 09:59–10:01.
			StartTime = metric.StartTime < StartTime ? metric.StartTime : StartTime;
			EndTime = metric.EndTime > EndTime ? metric.EndTime : EndTime;
		}
	}
}
