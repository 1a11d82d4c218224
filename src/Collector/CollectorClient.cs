/*
 * Sends content through an instance taken from the singleton pool when the client is constructed.
 * Both sending and disposing are passed on to that instance.
 */
using System.Threading;
using System.Threading.Tasks;
using NewRelic.ServerMonitor.Core.ContentHandling;

namespace NewRelic.ServerMonitor.Core.Collector
{
	public class CollectorClient : IContentTarget
	{
		private readonly IContentTarget _pooledInstance;

		public CollectorClient()
		{
			_pooledInstance = CollectorClientPool.GetSingleton().GetInstance();
		}

		public void Dispose()
		{
			if (_pooledInstance != null)
			{
				_pooledInstance.Dispose();
			}
		}

		public Task<IResponseContent> SendContentAsync(IContent content, CancellationToken cancellation)
		{
			return _pooledInstance.SendContentAsync(content, cancellation);
		}
	}
}
