/*
 * Collects incoming metric sets into a shared silo and republishes what has accumulated to its own
 * subscribers. The class listens to three streams: IMetrics values are merged into _silo, DateTime
 * ticks trigger a publish, and MetricControlDirectives values trigger either a dump or an
 * immediate publish. A publish reads the silo and pushes the result through a Subject only when it
 * holds at least one metric. Exceptions raised while merging, publishing or handling a directive
 * are logged rather than thrown back to the stream that called in.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Subjects;
using JetBrains.Annotations;
using log4net;
using log4net.Util;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Sampling.Network;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
	/// <summary>An aggregator for metrics.</summary>
	internal sealed partial class MetricAggregator : IMetricAggregator
	{
		/// <summary>
		/// Fans each published metric set out to every observer attached through Subscribe.
		/// </summary>
		private readonly Subject<IMetrics> _subject;

		private static readonly ILog s_log = DI.GetLogger<MetricAggregator>();

		/// <summary>
		/// Shared state for all three streams: OnNext&lt;IMetrics&gt; writes into it,
		/// PublishMetrics reads from it and DumpMetrics dumps it.
		/// </summary>
		private readonly IMetricsSilo _silo;

		/// <summary>Observable implementation.</summary>
		/// <param name="silo">The metric source.</param>
		public MetricAggregator([NotNull] IMetricsSilo silo)
		{
			Debug.Assert(silo != null, "silo != null");

			_subject = new Subject<IMetrics>();
			_silo = silo;
		}

		#region Implementation of IObserver<IMetrics>

		void IObserver<IMetrics>.OnNext(IMetrics value)
		{
			s_log.VerboseExt(() => string.Format("Merging metrics ({0})", value.Id));

			// The catch means a failed merge is only logged and never reaches the caller of
			// OnNext.
			try
			{
				MergeMetrics(value);
			}
			catch (Exception e)
			{
				s_log.ObserverMethod(() => "OnNext<IMetrics>", e);
			}
		}

		/// <summary>Called when the incoming metric stream has encountered an error.</summary>
		/// <param name="exception">The exception forwarded from the metric stream.</param>
		[SuppressMessage("Microsoft.Usage", "CA2221:FinalizersShouldBeCalledBeforeBaseClassFinalizer", Justification = "Base class not used.")]
		void IObserver<IMetrics>.OnError(Exception exception)
		{
			Debug.Assert(exception != null, "error != null");
			// Only logged; _subject is not given the error, so subscribers are not told that the
			// input stream failed.
			s_log.ObserverMethod(() => "OnError<IMetrics>", exception);
		}

		/// <summary>Called when the incoming metric stream has completed.</summary>
		[SuppressMessage("Microsoft.Usage", "CA2221:FinalizersShouldBeCalledBeforeBaseClassFinalizer", Justification = "Base class not used.")]
		void IObserver<IMetrics>.OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<IMetrics>");
		}

		#endregion

		#region Implementation of IObservable<IMetrics>

		/// <summary>Provides an observer instance.</summary>
		/// <param name="observer">The observer instance to dispatch information to.</param>
		/// <returns>This is the subscription metadata structure.</returns>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Contracts should be validated internally.")]
		public IDisposable Subscribe(IObserver<IMetrics> observer)
		{
			Debug.Assert(observer != null, "observer != null");
			// Disposing the returned value detaches this observer from the subject.
			var result = _subject.Subscribe(observer);
			Debug.Assert(result != null, "Contract.Result<IDisposable>() != null");
			return result;
		}

		#endregion

		/// <summary>Frees up resources</summary>
		public void Dispose()
		{
			// Only the subject is disposed here; the silo passed to the constructor is not.
			_subject.Dispose();
		}
	}

	internal sealed partial class MetricAggregator: IObserver<DateTime>
	{
		#region Implementation of IObserver<DateTime>

		void IObserver<DateTime>.OnNext(DateTime value)
		{
			// The tick's time is used only in the publish log line; PublishMetrics catches its own
			// exceptions, so none is caught here.
			PublishMetrics(value);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Contracts should be validated internally.")]
		void IObserver<DateTime>.OnError(Exception error)
		{
			Debug.Assert(error != null, "error != null");
			// Unlike OnError<IMetrics>, the exception object is not passed to the logger.
			s_log.ObserverMethod(() => "OnError<DateTime>");
		}

		void IObserver<DateTime>.OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<DateTime>");
		}

		#endregion
	}

	internal sealed partial class MetricAggregator : IObserver<MetricControlDirectives>
	{
		void IObserver<MetricControlDirectives>.OnNext(MetricControlDirectives value)
		{
			try
			{
				s_log.ObserverMethod(() => "OnNext<MetricControlDirectives>");
				s_log.InfoExt(() => string.Format("{0} metrics", value));

				// Directive values other than Dump and Publish match no case and are only logged.
				switch (value)
				{
					case MetricControlDirectives.Dump:
						DumpMetrics();
						break;
					case MetricControlDirectives.Publish:
						// Uses the same path as a timer tick, stamped with the local current time
						// instead of a tick value.
						PublishMetrics(DateTime.Now);
						break;
				}
			}
			catch (Exception e)
			{
				// A one-line summary goes to the error level, and the full exception with its
				// stack goes to the debug level.
				s_log.ErrorExt(() => string.Format("{0} metrics errored - {1}", value, e.Message));
				s_log.DebugExt(() => string.Format("{0} metrics error:", value), e);
			}
		}

		[SuppressMessage("Microsoft.Usage", "CA2221:FinalizersShouldBeCalledBeforeBaseClassFinalizer", Justification = "Base class not used.")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Contract should be validated internally.")]
		void IObserver<MetricControlDirectives>.OnError(Exception error)
		{
			Debug.Assert(error != null, "error != null");
			s_log.ObserverMethod(() => "OnError<MetricControlDirectives>");
		}

		void IObserver<MetricControlDirectives>.OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<MetricControlDirectives>");
		}
	}

	internal sealed partial class MetricAggregator
	{
		private void MergeMetrics(IMetrics metrics)
		{
			_silo.Merge(metrics);
		}

		private void PublishMetrics(DateTime dateTime)
		{
			try
			{
				// If the result is null or has a Count of 0, nothing is pushed and only "Metric
				// silo is empty" is logged.
				var metrics = _silo.Get(true);
				if (metrics != null && metrics.Count > 0)
				{
					s_log.ObserverMethod(() => string.Format("Publishing metrics ({0}) @ {1:o}", metrics.Id, dateTime));
					// Subject delivers to each observer synchronously, so an exception from a
					// subscriber lands in the catch below.
					_subject.OnNext(metrics);
				}
				else
				{
					s_log.ObserverMethod (() => "Metric silo is empty");
				}
			}
			catch (Exception e)
			{
				s_log.ErrorExt(() => string.Format("Publishing errored - {0}", e.Message));
				s_log.DebugExt("Publishing errored", e);
			}
		}

		private void DumpMetrics()
		{
			// All dump behaviour lives in the silo.
			_silo.Dump();
		}
	}
}
