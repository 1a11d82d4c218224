/*
 * Runs one asynchronous operation for a content item and sends its outcome to callbacks: a faulted
 * task goes to the fail callback and a completed one to the success callback, while a canceled
 * task calls neither. Exceptions thrown by the callbacks are logged and swallowed inside the
 * continuations. Dispose releases nothing.
 */
using log4net;
using log4net.Util;
using NewRelic.ServerMonitor.Core.Collector;
using System;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    internal class AsyncContentHandlerTask : IContentHandlerTask
    {
        private static readonly ILog s_log = DI.GetLogger<AsyncContentHandlerTask>();

        /// <summary>
        /// Returns as soon as the continuations are attached, without waiting for the task. A
        /// TaskCanceledException thrown synchronously by asyncOperation is logged at debug level
        /// and dropped. Any other synchronous exception is logged and rethrown to the caller, and
        /// in both cases no callback runs.
        /// </summary>
        public void Run(IContent content, Func<IContent, Task<IResponseContent>> asyncOperation, Action<IContent, IResponseContent> success, Action<IContent, Exception> fail)
        {
            Task<IResponseContent> task;

            try
            {
                task = asyncOperation(content);

                // Add an error handler
                if (fail != null)
                {
                    // OnlyOnFaulted makes this continuation itself cancel when the task succeeds
                    // or is canceled, so only a real fault reaches the fail callback.
                    task.ContinueWith(d => NotifyObserversFail(d, content, fail), TaskContinuationOptions.OnlyOnFaulted);
                }

                // Add a response handler
                if (success != null)
                {
                    task.ContinueWith(d => NotifyObserversSuccess(d, content, success), TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            }
            catch (TaskCanceledException e)
            {
                s_log.DebugExt("Run: SendContentAsync - The task was cancelled", e);
            }
            catch (Exception e)
            {
                s_log.InfoExt("Run: SendContentAsync - Exception occured", e);
                throw; // By resiliency concerns and wanting it to succeed, we probably want to rethrow, especially HttpExceptions
            }
        }

        private static void NotifyObserversSuccess(Task<IResponseContent> task, IContent content, Action<IContent, IResponseContent> success)
        {
            s_log.TraceExt(() => $"NotifyObserversSuccess: Task.Status = {task.Status}");

            try
            {
                // Result does not block here, because this continuation is scheduled only for
                // RanToCompletion.
                success(content, task.Result);
            }
            catch (Exception e)
            {
                s_log.ErrorExt(() => $"NotifyObserversSuccess: Failed with {e.Message}");
                s_log.DebugExt("NotifyObserversSuccess: Failed ", e);
            }
        }

        private static void NotifyObserversFail(Task<IResponseContent> task, IContent content, Action<IContent, Exception> fail)
        {
            s_log.TraceExt(() => $"NotifyObserversFail: Task.Status = {task.Status}");

            try
            {
                // task.Exception is the AggregateException that wraps the fault, not the inner
                // exception itself.
                fail(content, task.Exception);
            }
            catch (Exception e)
            {
                s_log.ErrorExt(() => $"NotifyObserversFail: Failed with {e.Message}");
                s_log.DebugExt("NotifyObserversFail: Failed ", e);
            }
        }

        #region Dispose
        public void Dispose()
        {
        }
        #endregion
    }
}
