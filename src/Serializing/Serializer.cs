/*
 * Acts as a reactive stage: each package in an incoming batch is paired with the JSON content
 * serializer as a SerializedContent, and the resulting Contents are published to subscribers. If
 * building the collection fails, the exception is logged and swallowed. Upstream errors and
 * completion are logged but not passed on.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reactive.Subjects;
using NewRelic.ServerMonitor.Core.Configuration;
using NewRelic.ServerMonitor.Core.Packaging;
using log4net;

namespace NewRelic.ServerMonitor.Core.Serializing
{
	internal class Serializer : ISerializer
	{
		public static ISerializer GetInstance(IConfiguration configuration)
		{
			// The configured format is not consulted: JSON is always used.
			return new Serializer(new JsonContentSerializer());
		}

		private readonly IContentSerializer _serializer;
		private readonly Subject<IContents> _subject = new Subject<IContents>();

		public Serializer(IContentSerializer serializer)
		{
			_serializer = serializer;
		}

		public void OnNext(IPackages value)
		{
			try
			{
				// A null batch makes Select throw ArgumentNullException, which the catch below
				// logs.
				var contents = new Contents(value.Select(package => new SerializedContent(package, _serializer)));

				s_log.VerboseExt(() => string.Format("Serialized {0} packages into {1} contents", value.Count, contents.Count));

				_subject.OnNext(contents);
			}
			catch (Exception e)
			{
				s_log.ObserverMethod(() => "OnNext<IMetricPackages>", e);
			}
		}

		public void OnError(Exception exception)
		{
			Contract.Requires(exception != null, "Contract: error != null");

			s_log.ObserverMethod(() => "OnError<IMetricPackages>", exception);
		}

		public void OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<IMetricPackages>");
		}

		/// <summary>
		/// After disposal, further OnNext calls throw from the subject, and the catch in OnNext
		/// logs them.
		/// </summary>
		public void Dispose()
		{
			_subject.Dispose();
		}

		public IDisposable Subscribe(IObserver<IContents> observer)
		{
			Contract.Requires(observer != null, "Contract: observer != null");
			var disposable = _subject.Subscribe(observer);
			Contract.Ensures(disposable != null, "Contract: Contract.Result<IDisposable>() != null");

			return disposable;
		}

		private static readonly ILog s_log = DI.GetLogger<Serializer>();
	}
}
