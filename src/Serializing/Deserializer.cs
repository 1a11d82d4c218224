/*
 * Turns each handler result into a result package. The raw response is wrapped so the content
 * deserializer parses it lazily, the package factory combines it with the request and the fault,
 * and an Rx subject pushes the package to every subscriber.
 */
using System.Diagnostics.Contracts;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Packaging;
using System;
using log4net;
using log4net.Util;
using NewRelic.ServerMonitor.Core.Configuration;

namespace NewRelic.ServerMonitor.Core.Serializing
{
	internal class Deserializer
		: IDeserializer
	{
		/// <summary>
		/// The configured format is not consulted: a JSON deserializer is always built.
		/// </summary>
		public static IDeserializer GetInstance(IConfiguration configuration, Func<IContent, IResponse, IFault, IResultPackage> packageFactoryFunc)
		{
			Contract.Requires(configuration != null);

			return new Deserializer(
				new JsonContentDeserializer(),
				packageFactoryFunc);
		}

		private static readonly ILog s_log = DI.GetLogger<Deserializer>();

		private readonly IContentDeserializer _deserializer;
		private readonly Func<IContent, IResponse, IFault, IResultPackage> _packageFactoryFunc;
		/// <summary>
		/// The subject is the only link to subscribers, and packages pushed before anyone
		/// subscribes are not kept.
		/// </summary>
		private readonly Subject<IResultPackage> _subject;

		public Deserializer(IContentDeserializer deserializer, Func<IContent, IResponse, IFault, IResultPackage> packageFactoryFunc)
		{
			Contract.Requires(deserializer != null);
			Contract.Requires(packageFactoryFunc != null);

			_subject = new Subject<IResultPackage>();

			_deserializer = deserializer;
			_packageFactoryFunc = packageFactoryFunc;
		}

		#region IObservable

		public IDisposable Subscribe(IObserver<IResultPackage> observer)
		{
			Contract.Requires(observer != null, "observer != null");
			var disposable = _subject.Subscribe(observer);
			Contract.Ensures(disposable != null, "Contract.Result<IDisposable>() != null");
			return disposable;
		}

		#endregion

		#region IObserver

		public void OnNext(IContentsHandlerResult handlerResult)
		{
			// Exceptions are logged here so none is thrown back to the caller of OnNext.
			try
			{
				// A result without a response is dropped, and no package is produced for it.
				if (handlerResult == null || handlerResult.Response == null)
					return;

				var response = new DeserializedResponse(handlerResult.Response, _deserializer);

				// If the log call invokes this lambda, the response is parsed here; a parse
				// failure then reaches the catch below and no package is sent.
				s_log.DebugExt(() => string.Format("Deserialized response into package containing {0}", response.AsObject()?.GetType()));

				_subject.OnNext(_packageFactoryFunc(handlerResult.Request, response, handlerResult.Fault));
			}
			catch (Exception error)
			{
				s_log.ObserverMethod(() => "OnNext<IDeserializer>", error);
			}
		}

		/// <summary>
		/// Upstream errors and completion are only logged and are not passed on to the subject's
		/// subscribers.
		/// </summary>
		public void OnError(Exception exception)
		{
			Contract.Requires(exception != null, "error != null");
			s_log.ObserverMethod(() => "OnError<IDeserializer>", exception);
		}

		public void OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<IDeserializer>");
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			_subject.Dispose();
		}

		#endregion
	}
}
