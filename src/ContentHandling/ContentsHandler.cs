/*
 * Sends each content item in a batch to the target chosen by the configured ContentTargetType and
 * publishes one result per finished send to its subscribers. Each item is handed to a new
 * AsyncContentHandlerTask along with AsyncOperation, SuccessHandler and FaultHandler. A success
 * carries the target's response; a failure carries a ResponseContent built from the content plus
 * an ExceptionFault. One cancellation source is shared by all sends and is cancelled by Dispose.
 * Results are published on whichever thread completes the send task.
 */
using log4net;
using log4net.Util;
using NewRelic.ServerMonitor.Core.Collector;
using System;
using System.Diagnostics.Contracts;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    internal class ContentsHandler : IContentsHandler
    {
        private static readonly ILog s_log = DI.GetLogger<ContentsHandler>();

        public static ContentsHandler GetInstance(Configuration.IConfiguration configuration)
        {
            return new ContentsHandler(configuration.ContentTargetType);
        }

        private readonly ContentTargetType _contentTargetType;
        /// <summary>
        /// Fans out every send result to the observers attached through Subscribe.
        /// </summary>
        private readonly Subject<IContentsHandlerResult> _subject = new Subject<IContentsHandlerResult>();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public ContentsHandler(ContentTargetType contentTargetType)
        {
            _contentTargetType = contentTargetType;
        }

        /// <summary>
        /// An exception while handling one item ends the loop, so the remaining items in that batch
        /// are not sent. The exception is logged and not passed back to the source.
        /// </summary>
        public void OnNext(IContents contents)
        {
            try
            {
                foreach (var content in contents)
                {
                    HandleContent(content);
                }
            }
            catch (Exception e)
            {
                s_log.ObserverMethod(() => "OnNext<IContents>", e);
            }
        }

        #region IObserver Members of IContents
        public void OnError(Exception exception)
        {
            Contract.Requires(exception != null);

            s_log.ObserverMethod(() => "OnError<IContents>", exception);
        }

        public void OnCompleted()
        {
            s_log.ObserverMethod(() => "OnCompleted<IContents>");
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            // Cancelling first lets sends that honour the token end as canceled, which triggers
            // neither handler, so they do not publish into the disposed subject. A handler that
            // still runs afterwards has its exception logged by AsyncContentHandlerTask.
            _cancellationTokenSource.Cancel();
            _subject.Dispose();
        }
        #endregion

        #region Subscribe
        public IDisposable Subscribe(IObserver<IContentsHandlerResult> observer)
        {
            Contract.Requires(observer != null);
            Contract.Ensures(Contract.Result<IDisposable>() != null);

            return _subject.Subscribe(observer);
        }
        #endregion

        private void HandleContent(IContent content)
        {
            s_log.VerboseExt(() => $"HandleContent: Content: {content.AsString()}");

            new AsyncContentHandlerTask().Run(
                content,
                AsyncOperation,
                SuccessHandler,
                FaultHandler
                );
        }

        private Task<IResponseContent> AsyncOperation(IContent content)
        {
            using (var client = CreateContentTarget(_contentTargetType))
            {
                s_log.VerboseExt(() => $"AsyncOperation: Sending contents to {_contentTargetType} target asynchronously");

                // Every send receives the same token, so a single Cancel in Dispose reaches all
                // sends still in flight.
                return client.SendContentAsync(content, _cancellationTokenSource.Token);
            }
        }

        private void SuccessHandler(IContent content, IResponseContent response)
        {
            s_log.VerboseExt("SuccessHandler: Task completed successfully");

            _subject.OnNext(new ContentsHandlerResult(
                content,
                response,
                null
                ));
        }

        private void FaultHandler(IContent content, Exception exception)
        {
            s_log.VerboseExt("FaultHandler: Task faulted ", exception);

            // A failed send still gets a response object built from the sent content, so the
            // result pairs that response with the fault.
            _subject.OnNext(new ContentsHandlerResult(
                content,
                new Serializing.ResponseContent(content),
                new ExceptionFault(exception)
                ));
        }

        /// <summary>
        /// ChaosMonkey wraps a real CollectorClient. An unrecognised enum value falls back to the
        /// collector, the same as the Collector case.
        /// </summary>
        private static IContentTarget CreateContentTarget(ContentTargetType contentTargetType)
        {
            switch (contentTargetType)
            {
                case ContentTargetType.Collector:
                    return new CollectorClient();
                case ContentTargetType.Logging:
                    return new LoggingContentTarget();
                case ContentTargetType.ChaosMonkey:
                    return new ChaoticContentTarget(new CollectorClient());
                default:
                    return new CollectorClient(); // Default
            }
        }
    }
}
