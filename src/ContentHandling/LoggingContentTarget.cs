using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    /// <summary>
    /// Logs each content instead of sending it, and completes with no reply.
    /// </summary>
    internal class LoggingContentTarget : IContentTarget
    {
        private static readonly ILog s_log = DI.GetLogger<LoggingContentTarget>();

        public void Dispose()
        {
        }

        public Task<IResponseContent> SendContentAsync(IContent content, CancellationToken cancellation)
        {
            s_log.InfoExt(() => $"SendContentAsync: {content.AsString()}");

            return TaskEx.FromResult<IResponseContent>(null);
        }
    }
}
