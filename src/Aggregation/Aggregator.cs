/*
 * Turns each incoming sample set into metrics through the injected transformer and republishes
 * non-empty results to every subscriber of an internal subject. It is both an observer of sample
 * sets and an observable of metrics, so pushes from upstream flow straight through to downstream
 * subscribers on the caller's thread.
 */
using log4net;
using NewRelic.ServerMonitor.Core.Sampling;
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reactive.Subjects;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
	internal class Aggregator : IAggregator
	{
		private static readonly ILog s_log = DI.GetLogger<Aggregator>();
		private readonly Subject<IMetrics> _subject;
		private readonly IMetricTransformer _transformer;

		public Aggregator(IMetricTransformer transformer)
		{
			Contract.Requires(transformer != null);

			_subject = new Subject<IMetrics>();
			_transformer = transformer;
		}

		public void OnNext(ISampleSet value)
		{
			if (value == null)
				throw new ArgumentNullException();

			// Exceptions from the transformer or a subscriber are logged and swallowed, so one bad
			// sample set does not end the chain; the null check above sits outside this block and
			// does throw.
			try
			{
				var metrics = _transformer.Transform(value);

				if(metrics.Any())
					_subject.OnNext(metrics);
			}
			catch (Exception ex)
			{
				s_log.ObserverMethod(() => "OnNext<ISampleSet>", ex);
			}
		}

		public void OnError(Exception exception)
		{
			Contract.Requires(exception != null);

			s_log.ObserverMethod(() => "OnError<ISampleSet>", exception);
		}

		public void OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<ISampleSet>");
		}

		public IDisposable Subscribe(IObserver<IMetrics> observer)
		{
			Contract.Requires(observer != null);
			Contract.Ensures(Contract.Result<IDisposable>() != null);

			return _subject.Subscribe(observer);
		}

		public void Dispose()
		{
			_subject.Dispose();
		}
	}
}
