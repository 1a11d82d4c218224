using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace NewRelic.ServerMonitor.Core.Collector
{
    /// <summary>
    /// Session contract: establish a session, send content, close it, and check HasSession; the
    /// three session calls are asynchronous and take a cancellation token.
    /// </summary>
    public interface ICollectorClientImpl
    {
        Task<IResponseContent> EstablishSessionAsync(CancellationToken cancellation);
        Task<IResponseContent> SendContentAsync(IContent content, CancellationToken cancellation);
        Task CloseSessionAsync(CancellationToken cancellation);

        bool HasSession { get; }

        void Dispose();
    }
}
