using System;
using System.Threading;
using System.Threading.Tasks;
using NewRelic.ServerMonitor.Core.Collector.Configuration;
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Providers.System;

namespace NewRelic.ServerMonitor.Core.Collector
{
	/// <summary>
	/// One collector client per process, built on first use from the configuration registered in
	/// DI; the targets it hands out share that client and its session.
	/// </summary>
	public class CollectorClientPool
	{
		private static readonly Lazy<CollectorClientPool> s_singleton = new Lazy<CollectorClientPool>(() => new CollectorClientPool());

		public static CollectorClientPool GetSingleton()
		{
			return s_singleton.Value;
		}

		private readonly Lazy<ICollectorClientImpl> _instanceLazy = new Lazy<ICollectorClientImpl>(() =>
			new CollectorClientImpl(DI.GetService<ICollectorClientConfig>(), new WMISystemInfoProvider(), () => new CollectorWebClient()));

		public ICollectorClientImpl Instance
		{
			get { return _instanceLazy.Value; }
		}

		public IContentTarget GetInstance()
		{
			return new PooledContentTarget(Instance);
		}

		/// <summary>
		/// Opens the session on the first send; when no session results, the collector's reply to
		/// the attempt is the result, so its error reaches the pipeline.
		/// </summary>
		private class PooledContentTarget : IContentTarget
		{
			private readonly ICollectorClientImpl _client;

			public PooledContentTarget(ICollectorClientImpl client)
			{
				_client = client;
			}

			public async Task<IResponseContent> SendContentAsync(IContent content, CancellationToken cancellation)
			{
				if (!_client.HasSession)
				{
					var response = await _client.EstablishSessionAsync(cancellation);
					if (!_client.HasSession)
						return response;
				}

				return await _client.SendContentAsync(content, cancellation);
			}

			/// <summary>
			/// The pooled client stays open for the next target.
			/// </summary>
			public void Dispose()
			{
			}
		}
	}
}
