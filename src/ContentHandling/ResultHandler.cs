/*
 * Receives result packages as an observer and fans their effects out to subjects that other
 * components subscribe to. Each package goes from OnNext into HandleResult, which first digs the
 * metrics out of the nested content, then reacts to any fault, then to any response. Recoverable
 * faults or protocol errors send the metrics back out for another attempt. Unrecoverable ones emit
 * dump directives for both metrics and metric indices. Metric indices found in a response are
 * forwarded, and the response itself is published last. Subscribers run synchronously inside these
 * calls, so their exceptions land in this class's catch blocks.
 */
using System;
using System.Diagnostics.Contracts;
using System.Reactive.Subjects;
using NewRelic.ServerMonitor.Core.Configuration;
using NewRelic.ServerMonitor.Core.Packaging;
using NewRelic.ServerMonitor.Core.ProtocolErrors;
using NewRelic.ServerMonitor.Core.Serializing;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    internal class ResultHandler
        : IResultHandler
    {
        private static readonly ILog s_log = DI.GetLogger<ResultHandler>();

        /// <summary>
        /// Returns a fresh handler on each call, so each caller gets its own subjects and
        /// subscribers.
        /// </summary>
        public static IResultHandler GetInstance(IConfiguration configuration)
        {
            return new ResultHandler();
        }

        /// <summary>
        /// Null packages are ignored, and anything thrown here is logged rather than passed on, so
        /// the upstream sequence keeps delivering.
        /// </summary>
        public void OnNext(IResultPackage result)
        {
            try
            {
                if (result != null)
                {
                    HandleResult(result);
                }
            }
            catch (Exception ex)
            {
                s_log.ObserverMethod(() => "OnNext<IResultPackage>", ex);
            }
        }

        public void OnError(Exception e)
        {
            Contract.Requires(e != null);
            s_log.ObserverMethod(() => "OnError<IResultPackage>", e);
        }

        public void OnCompleted()
        {
            s_log.ObserverMethod(() => "OnCompleted<IResultPackage>");
        }

        public IDisposable Subscribe(IObserver<MetricControlDirectives> observer)
        {
            Contract.Requires(observer != null);
            var result = _metricControlOpsSubject.Subscribe(observer);
            Contract.Ensures(result != null);
            return result;
        }

        public IDisposable Subscribe(IObserver<MetricIndexControlDirectives> observer)
        {
            Contract.Requires(observer != null);
            var result = _metricIndexControlOpsSubject.Subscribe(observer);
            Contract.Ensures(result != null);
            return result;
        }

        public IDisposable Subscribe(IObserver<IMetrics> observer)
        {
            Contract.Requires(observer != null);
            var result = _metricsSubject.Subscribe(observer);
            Contract.Ensures(result != null);
            return result;
        }

        public IDisposable Subscribe(IObserver<IResponse> observer)
        {
            Contract.Requires(observer != null);
            var result = _responseSubject.Subscribe(observer);
            Contract.Ensures(result != null);
            return result;
        }

        public IDisposable Subscribe(IObserver<IMetricIndices> observer)
        {
            Contract.Requires(observer != null);
            var result = _metricIndicesSubject.Subscribe(observer);
            Contract.Ensures(result != null);
            return result;
        }

        /// <summary>
        /// Disposes the subjects; publishing to a disposed Rx subject throws
        /// ObjectDisposedException, which HandleResult would catch and log at debug level.
        /// </summary>
        public void Dispose()
        {
            _metricControlOpsSubject.Dispose();
            _metricIndexControlOpsSubject.Dispose();
            _metricsSubject.Dispose();
            _resultSubject.Dispose();
            _responseSubject.Dispose();
            _metricIndicesSubject.Dispose();
        }

        internal void HandleResult(IResultPackage result)
        {
            try
            {
                // Fault and response handling both need these metrics, so they are extracted once
                // up front; the result is null when the content holds none.
                var metrics = GetMetrics(result.Content);
                // The fault is handled before the response, so if a subscriber throws during fault
                // handling, the response is neither inspected nor published.
                HandleFault(result.Fault, metrics);
                HandleResponse(result.Response, metrics);
            }
            catch (Exception e)
            {
                // Errors are logged only at debug level and swallowed, so one failing package does
                // not stop later packages.
                s_log.DebugExt("HandleResult: ", e);
            }
        }

        private void HandleFault(IFault fault, IMetrics metrics)
        {
            if (fault == null)
            {
                return;
            }

            s_log.InfoExt(() => $"HandleResult: {fault}");
            if (fault.Details != null)
            {
                s_log.DebugExt(() => $"HandleResult: {fault.Details}");
            }

            // A recoverable fault republishes the same metrics instance; otherwise dump directives
            // go to both the metric and the metric index control subscribers.
            if (fault.IsRecoverable())
            {
                RepublishMetrics(metrics);
            }
            else
            {
                DumpMetrics();
                DumpMetricIndices();
            }
        }

        private IMetrics GetMetrics(IContent content)
        {
            if (content == null)
            {
                return null;
            }

            // Content is peeled layer by layer: each GetInner call moves one level in until an
            // IMetrics layer is found or the chain ends in null. For example, a wrapper around a
            // wrapper around metrics takes two steps, while content that is not an IMatryoshka at
            // all yields null.
            IMatryoshka value = content as IMatryoshka;
            while ((value != null) && !(value is IMetrics))
            {
                value = value.GetInner();
            }

            var metrics = value as IMetrics;

            if (metrics != null)
            {
                s_log.TraceExt(() => $"HandleResult: Metrics: {metrics.Id}");
            }

            return metrics;
        }

        private void HandleResponse(IResponse response, IMetrics metrics)
        {
            if (response == null)
            {
                return;
            }

            s_log.TraceExt(() => $"HandleResult: Response: {response.AsString()}");

            // The response is deserialized once and tested against both shapes; a protocol error
            // takes priority, so indices are forwarded only when the object is not a protocol
            // error.
            var obj = response.AsObject();

            var protocolError = obj as IProtocolError;
            var requestMetricIndices = obj as IMetricIndices;

            if (protocolError != null)
            {
                if (protocolError.IsRecoverable())
                {
                    RepublishMetrics(metrics);
                }
                else
                {
                    DumpMetrics();
                    DumpMetricIndices();
                }
            }
            else
            {
                if (requestMetricIndices != null)
                {
                    _metricIndicesSubject.OnNext(requestMetricIndices);
                }
            }

            // Published after any republish or dump directives, so response subscribers see the
            // response only after the reactions to it have run.
            _responseSubject.OnNext(response);
        }

        private void RepublishMetrics(IMetrics metrics)
        {
            if (metrics != null)
            {
                s_log.VerboseExt(() => $"Republishing metrics ({metrics.Id})");
                _metricsSubject.OnNext(metrics);
            }
        }

        private void DumpMetrics()
        {
            _metricControlOpsSubject.OnNext(MetricControlDirectives.Dump);
        }

        private void DumpMetricIndices()
        {
            _metricIndexControlOpsSubject.OnNext(MetricIndexControlDirectives.Dump);
        }

        #region Private Members

        private readonly Subject<MetricControlDirectives> _metricControlOpsSubject =
            new Subject<MetricControlDirectives>();

        private readonly Subject<MetricIndexControlDirectives> _metricIndexControlOpsSubject =
            new Subject<MetricIndexControlDirectives>();

        private readonly Subject<IMetrics> _metricsSubject = new Subject<IMetrics>();
        private readonly Subject<IResultPackage> _resultSubject = new Subject<IResultPackage>();
        private readonly Subject<IResponse> _responseSubject = new Subject<IResponse>();
        private readonly Subject<IMetricIndices> _metricIndicesSubject = new Subject<IMetricIndices>();

        #endregion

    }
}
