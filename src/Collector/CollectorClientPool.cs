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

		/// <summary>
		/// One session attempt at a time, so sends that overlap open one session, not several.
		/// </summary>
		private readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1);

		public IContentTarget GetInstance()
		{
			return new PooledContentTarget(this);
		}

		/// <summary>
		/// Opens the session on the first send; when no session results, the collector's reply to
		/// the attempt is the result, so its error reaches the pipeline.
		/// </summary>
		private class PooledContentTarget : IContentTarget
		{
			private readonly CollectorClientPool _pool;

			public PooledContentTarget(CollectorClientPool pool)
			{
				_pool = pool;
			}

			public async Task<IResponseContent> SendContentAsync(IContent content, CancellationToken cancellation)
			{
				var client = _pool.Instance;
				if (!client.HasSession)
				{
					await _pool._sessionLock.WaitAsync(cancellation);
					try
					{
						if (!client.HasSession)
						{
							var response = await client.EstablishSessionAsync(cancellation);
							if (!client.HasSession)
								return response;
						}
					}
					finally
					{
						_pool._sessionLock.Release();
					}
				}

				return await client.SendContentAsync(content, cancellation);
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
