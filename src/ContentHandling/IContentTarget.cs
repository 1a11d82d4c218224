using System;
using System.Threading;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    /// <summary>
    /// Disposable target that takes content and asynchronously returns a response, honouring a
    /// cancellation token.
    /// </summary>
    public interface IContentTarget : IDisposable
    {
        Task<IResponseContent> SendContentAsync(IContent content, CancellationToken cancellation);
    }
}
