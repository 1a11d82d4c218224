using System;
using System.Threading.Tasks;
using log4net;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    /// <summary>
    /// Run hands the operation's response to success or its exception to fail.
    /// </summary>
    public interface IContentHandlerTask : IDisposable
    {
        void Run(IContent content, Func<IContent, Task<IResponseContent>> asyncOperation, Action<IContent, IResponseContent> success, Action<IContent, Exception> fail);
    }
}
