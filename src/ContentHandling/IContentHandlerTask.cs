/*
 * Contract for running one asynchronous content operation and reporting success or failure through
 * callbacks.
 */
using System;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    internal interface IContentHandlerTask : IDisposable
    {
        void Run(IContent content, Func<IContent, Task<IResponseContent>> asyncOperation, Action<IContent, IResponseContent> success, Action<IContent, Exception> fail);
    }
}
