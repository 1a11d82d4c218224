/*
 * Stands as an observer and observable in the content pipeline. Each batch arriving in OnNext is
 * rebuilt with every content wrapped in DeflatedContent when the algorithm is Deflate, or left as
 * it is for any other algorithm. The rebuilt batch goes to all observers subscribed through the
 * shared subject. Upstream OnError and OnCompleted are only logged and never forwarded, so
 * subscribers see values only.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reactive.Subjects;
using NewRelic.ServerMonitor.Core.Configuration;
using log4net;

namespace NewRelic.ServerMonitor.Core.Compressing
{
	/// <summary>
	/// Wraps each content in DeflatedContent when the algorithm is Deflate and passes it on as it
	/// is when None; errors in a batch are logged and never reach subscribers.
	/// </summary>
	internal class Compressor : ICompressor
	{
		public static ICompressor GetInstance(IConfiguration configuration)
		{
			return new Compressor(configuration.CompressionAlgorithm);
		}

		private readonly CompressionAlgorithm _algorithm;
		/// <summary>
		/// One subject fans each compressed batch out to every subscriber.
		/// </summary>
		private readonly Subject<IContents> _subject = new Subject<IContents>();

		public Compressor(CompressionAlgorithm algorithm)
		{
			_algorithm = algorithm;
		}

		public void OnNext(IContents value)
		{
			try
			{
				var contents = new Contents(value.Select(content => _algorithm == CompressionAlgorithm.Deflate ? new DeflatedContent(content) : content));

				// The message is a lambda, so it is formatted only when the logger asks for it.
				s_log.VerboseExt(() => string.Format("Compressed {0} contents with {1}", contents.Count, _algorithm));

				_subject.OnNext(contents);
			}
			catch (Exception e)
			{
				// Catches failures while wrapping and any exception thrown by a subscriber's
				// OnNext, so one bad batch does not end the stream.
				s_log.ObserverMethod(() => "OnNext<IContents>", e);
			}
		}

		public void OnError(Exception exception)
		{
			Contract.Requires(exception != null, "Contract: error != null");

			// The error is not passed to _subject, so subscribers never receive OnError.
			s_log.ObserverMethod(() => "OnError<IContents>", exception);
		}

		public void OnCompleted()
		{
			s_log.ObserverMethod(() => "OnCompleted<IContents>");
		}

		public IDisposable Subscribe(IObserver<IContents> observer)
		{
			Contract.Requires(observer != null, "Contract: observer != null");
			var disposable = _subject.Subscribe(observer);
			Contract.Ensures(disposable != null, "Contract: Contract.Result<IDisposable>() != null");

			return disposable;
		}

		private static readonly ILog s_log = DI.GetLogger<Compressor>();
	}
}
