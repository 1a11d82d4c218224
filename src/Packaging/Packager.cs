/*
 * Acts as a reactive stage: each incoming metric batch is turned into a package by an injected
 * factory, wrapped in a Packages collection and published to subscribers through an internal
 * Subject. If packaging fails, the exception is logged and swallowed, and nothing is published for
 * that batch. Upstream errors and completion are only logged, so subscribers never receive OnError
 * or OnCompleted from this class.
 */
using System;
using System.Diagnostics.Contracts;
using System.Reactive.Subjects;
using NewRelic.ServerMonitor.Core.Configuration;
using log4net;

namespace NewRelic.ServerMonitor.Core.Packaging
{
	internal sealed class Packager : IPackager
	{
		public static Packager GetInstance(IConfiguration configuration, Func<IMetrics, IPackage> packageFactoryFunc)
		{
			// The configuration argument is not used.
			return new Packager(packageFactoryFunc);
		}

		private readonly Func<IMetrics, IPackage> _metricsPackageFactoryFunc;
		private readonly Subject<IPackages> _subject = new Subject<IPackages>();

		public Packager(Func<IMetrics, IPackage> metricsPackageFactoryFunc)
		{
			_metricsPackageFactoryFunc = metricsPackageFactoryFunc;
		}

		public void OnNext(IMetrics value)
		{
			// Null batches are dropped without logging.
			if (value == null) return;

			try
			{
				var packages = new Packages(_metricsPackageFactoryFunc(value));

				s_log.VerboseExt(() => string.Format("Packaged {0} metrics into {1} packages", value.Count, packages.Count));

				_subject.OnNext(packages);
			}
			catch (Exception e)
			{
				s_log.ObserverMethod(() => "OnNext<IMetrics>", e);
			}
		}

		public void OnError(Exception exception)
		{
			Contract.Requires(exception != null, "Contract: error != null");

			s_log.ObserverMethod(() => "OnError<IMetrics>", exception);
		}

		public void OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<IMetrics>");
		}

		/// <summary>
		/// After disposal, further OnNext calls make Subject.OnNext throw ObjectDisposedException,
		/// which the catch in OnNext logs.
		/// </summary>
		public void Dispose() { _subject.Dispose(); }

		public IDisposable Subscribe(IObserver<IPackages> observer)
		{
			Contract.Requires(observer != null, "Contract: observer != null");
			var disposable = _subject.Subscribe(observer);
			Contract.Ensures(disposable != null, "Contract: Contract.Result<IDisposable>() != null");

			return disposable;
		}

		private static readonly ILog s_log = DI.GetLogger<Packager>();
	}
}
