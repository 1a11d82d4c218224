/*
 * Wires a timed sampling chain. A scheduler ticks at the given interval, the sampler reacts to
 * each tick, the sample aggregator consumes the sampler's output, and the metric aggregator
 * consumes the aggregator's output. All factories run in the constructor, and the pipeline
 * disposes the parts it holds together with their subscriptions. The pipeline's own observer
 * methods ignore their input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Reactive.Disposables;
using NewRelic.ServerMonitor.Core.Aggregation;
using NewRelic.ServerMonitor.Core.Packaging;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Scheduling;
using NewRelic.ServerMonitor.Core.Serializing;

namespace NewRelic.ServerMonitor.Core.Pipelining
{
	public class SamplingPipeline : IDisposable, IObserver<IMetrics>
	{
		public static IDisposable CreateDefault(TimeSpan samplingInterval,
			Func<ISampler> samplerFactoryFunc,
			Func<IAggregator> sampleAggregatorFactoryFunc,
			Func<IMetricAggregator> metricAggregatorFactoryFunc)
		{
			// Scheduler.WithInterval ticks on the task pool.
			return Create(samplingInterval, Scheduler.WithInterval, samplerFactoryFunc, sampleAggregatorFactoryFunc, metricAggregatorFactoryFunc);
		}

		public static IDisposable Create(TimeSpan samplingInterval,
			Func<TimeSpan, IScheduler> schedulerFunc,
			Func<ISampler> samplerFunc,
			Func<IAggregator> sampleAggregatorFunc,
			Func<IMetricAggregator> metricAggregatorFunc)
		{
			return new SamplingPipeline(samplingInterval, schedulerFunc, samplerFunc, sampleAggregatorFunc, metricAggregatorFunc);
		}

		private readonly IDisposable _actors;
		private readonly IDisposable _subscriptions;

		public SamplingPipeline(TimeSpan samplingInterval,
			Func<TimeSpan, IScheduler> schedulerFunc,
			Func<ISampler> samplerFunc,
			Func<IAggregator> sampleAggregatorFunc,
			Func<IMetricAggregator> metricAggregatorFunc)
		{
			var scheduler = schedulerFunc(samplingInterval);
			var sampler = samplerFunc();
			var aggregator = sampleAggregatorFunc();
			var metricAggregator = metricAggregatorFunc();

			//For actors
			_actors = new CompositeDisposable(scheduler, sampler, aggregator);

			//For subscriptions
			var subscriptions = new List<IDisposable>
			{
				//Subscribe sample aggregator to metric aggregator
				aggregator.Subscribe(metricAggregator),
				//Subscribe composite sampler to sample aggregator
				sampler.Subscribe(aggregator),
				//Subscribe scheduler to sampler (starts process)
				scheduler.Subscribe(sampler)
			};

			// The list above subscribes downstream-first, so the aggregator and the sampler are
			// connected before the scheduler is attached.
			_subscriptions = new CompositeDisposable(subscriptions);
		}

		public void Dispose()
		{
			// The metric aggregator is not in _actors, so disposing the pipeline does not dispose
			// it.
			_actors.Dispose();
			_subscriptions.Dispose();
		}

		/// <summary>
		/// Nothing in the constructor subscribes the pipeline itself; these handlers ignore what
		/// they receive.
		/// </summary>
		public void OnNext(IMetrics value)
		{
		}

		public void OnError(Exception error)
		{
			Contract.Requires(error != null, "Contract: error != null");
		}

		public void OnCompleted()
		{
		}
	}
}
