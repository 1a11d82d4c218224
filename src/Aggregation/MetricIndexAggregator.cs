/*
 * Feeds batches of metric indices into a shared index silo and clears that silo when a Dump
 * control directive arrives. It observes two streams through explicit interface implementations,
 * one of index batches and one of directives, and exposes a subject that subscribers attach to.
 * Exceptions raised while handling either stream are logged and swallowed, so neither subscription
 * ends on a failure.
 */
using log4net;
using log4net.Util;
using NewRelic.ServerMonitor.Core.Sampling;
using System;
using System.Diagnostics.Contracts;
using System.Reactive.Subjects;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
	internal class MetricIndexAggregator : IMetricIndexAggregator
	{
		private static readonly ILog s_log = DI.GetLogger<MetricIndexAggregator>();
		private readonly Subject<IMetricIndices> _subject;
		private readonly IMetricIndexSilo _silo;

		public MetricIndexAggregator(IMetricIndexSilo silo)
		{
			Contract.Requires(silo != null);

			_subject = new Subject<IMetricIndices>();
			_silo = silo;
		}

		[ContractVerification(false)]
		void IObserver<IMetricIndices>.OnNext(IMetricIndices value)
		{
			try
			{
				MergeIndices(value);
			}
			catch (Exception ex)
			{
				s_log.ObserverMethod(() => "OnNext<IMetricIndices>", ex);
			}
		}

		void IObserver<IMetricIndices>.OnError(Exception exception)
		{
			Contract.Requires(exception != null);

			s_log.ObserverMethod(() => "OnError<IMetricIndices>", exception);
		}

		void IObserver<IMetricIndices>.OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<IMetricIndices>");
		}

		public IDisposable Subscribe(IObserver<IMetricIndices> observer)
		{
			return _subject.Subscribe(observer);
		}

		public void Dispose()
		{
			_subject.Dispose();
		}

		[ContractVerification(false)]
		void IObserver<MetricIndexControlDirectives>.OnNext(MetricIndexControlDirectives value)
		{
			try
			{
				s_log.ObserverMethod(() => "OnNext<MetricIndexControlDirectives>");
				s_log.InfoExt(() => string.Format("{0} metrics", value));

				// Only Dump acts; any other directive value is logged above and otherwise ignored.
				switch (value)
				{
					case MetricIndexControlDirectives.Dump:
						DumpIndices();
						break;
				}
			}
			catch (Exception ex)
			{
				s_log.ObserverMethod(() => "OnNext<MetricIndexControlDirectives>", ex);
			}
		}

		void IObserver<MetricIndexControlDirectives>.OnError(Exception error)
		{
			Contract.Requires(error != null);

			s_log.ObserverMethod(() => "OnError<MetricControlDirectives>");
		}

		void IObserver<MetricIndexControlDirectives>.OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<MetricControlDirectives>");
		}

		/// <summary>
		/// Both streams reach the same silo instance, so a dump wipes indices merged from the other
		/// stream.
		/// </summary>
		private void MergeIndices(IMetricIndices indices)
		{
			_silo.Merge(indices);
		}

		private void DumpIndices()
		{
			_silo.Dump();
		}
	}
}
