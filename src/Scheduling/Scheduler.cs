/*
 * Emits the current UTC time to subscribers at a fixed interval, using an Rx interval timer on the
 * supplied Rx scheduler and fanning the ticks out through a Subject. The timer starts in the
 * constructor, so ticks that fire before anyone subscribes are lost. Dispose stops the timer and
 * then disposes the subject.
 */
using System;
using System.Diagnostics.Contracts;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace NewRelic.ServerMonitor.Core.Scheduling
{
	public class Scheduler : IScheduler
	{
		public static Scheduler WithInterval(TimeSpan interval)
		{
			return new Scheduler(interval, TaskPoolScheduler.Default);
		}

		private readonly Subject<DateTime> _subject;
		private readonly IDisposable _interval;

		public Scheduler(TimeSpan interval, System.Reactive.Concurrency.IScheduler scheduler)
		{
			_subject = new Subject<DateTime>();

			// The interval's counter value is discarded; observers receive DateTime.UtcNow at the
			// moment each tick fires.
			_interval = Observable.Interval(interval, scheduler).Subscribe(_ => _subject.OnNext(DateTime.UtcNow), ex => _subject.OnError(ex), _subject.OnCompleted);
		}

		public void Dispose()
		{
			_interval.Dispose();
			_subject.Dispose();
		}

		public IDisposable Subscribe(IObserver<DateTime> observer)
		{
			Contract.Requires(observer != null, "Contract: observer != null");
			var disposable = _subject.Subscribe(observer);
			Contract.Ensures(disposable != null, "Contract: Contract.Result<IDisposable>() != null");

			return disposable;
		}
	}
}
