/*
 * Watches responses for protocol errors and turns certain ones into control directives for the
 * host, the metrics and the metric indices. Each error is counted by name and handed to a logging
 * decorator that decides whether to log it. Runtime errors are tallied in a run that only
 * non-error responses reset. When the run passes the limit, dump directives are emitted and the
 * run starts over. Forced restarts, forced disconnects and invalid licences each send a host
 * directive instead, and exceptions are logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Reactive.Subjects;
using NewRelic.ServerMonitor.Core.Configuration;
using NewRelic.ServerMonitor.Core.Hosting;
using NewRelic.ServerMonitor.Core.ProtocolErrors;
using NewRelic.ServerMonitor.Core.Serializing;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.Diagnostics
{
    public class Diagnostics :
        IDiagnostics
    {
        #region Private Members

        private readonly Subject<HostControlDirectives> _hostControlOpsSubject = new Subject<HostControlDirectives>();
        private readonly Subject<MetricControlDirectives> _metricControlOpsSubject = new Subject<MetricControlDirectives>();
        private readonly Subject<MetricIndexControlDirectives> _metricIndexControlOpsSubject = new Subject<MetricIndexControlDirectives>();
        /// <summary>
        /// Counts how many times each protocol error name has been seen; a name not yet present
        /// starts from zero through GetValueOrDefault.
        /// </summary>
        private readonly Dictionary<string, uint> _observedErrors = new Dictionary<string, uint>();
        
        /// <summary>
        /// Limit for the runtime error run; dumping happens only when the count goes strictly above
        /// it.
        /// </summary>
        private const uint MaxConsecutiveRuntimeErrors = 10;
        private uint _consecutiveRuntimeErrorCount;

        private static readonly ILog s_log = DI.GetLogger<Diagnostics>();

        #endregion

        public static IDiagnostics GetInstance(IConfiguration configuration)
        {
            return new Diagnostics();
        }

        public void OnNext(IResponse result)
        {
            try
            {
                if (result == null)
                {
                    // NOOP
                    return;
                }

                var error = result.AsObject() as IProtocolError;
                if (error != null)
                {
                    // Diagnose
                    _observedErrors[error.Name] = 1 + _observedErrors.GetValueOrDefault(error.Name);

                    // Log it
                    var decoratedProtocolError = new Log4NetProtocolErrorLoggingDecorator(error);
                    decoratedProtocolError.ConditionallyLogTo(s_log);
                    
                    // Take action if necessary
                    if (error is RuntimeError)
                    {
                        // Other protocol errors leave this count untouched, so a run can span
                        // non-runtime errors. Worked example: after ten runtime errors the count
                        // is 10 and nothing happens; the eleventh raises it to 11, which exceeds
                        // 10, so it is reset to 0 and the dump directives go out.
                        _consecutiveRuntimeErrorCount++;
                        if (_consecutiveRuntimeErrorCount > MaxConsecutiveRuntimeErrors)
                        {
                            s_log.DebugExt($"{_consecutiveRuntimeErrorCount} consecutive RuntimeErrors have been observed");
                            // Resetting before publishing means a subscriber that throws cannot
                            // leave the count above the limit.
                            _consecutiveRuntimeErrorCount = 0;

                            DumpMetrics();
                            DumpMetricIndices();
                        }
                    }
                    else if (error is ForceRestartError)
                    {
                        s_log.DebugExt("Restarting host");
                        _hostControlOpsSubject.OnNext(HostControlDirectives.Restart);
                    }
                    else if (error is ForceDisconnectError)
                    {
                        // Forced disconnects and invalid licences both stop the host; only a
                        // forced restart asks for a restart.
                        s_log.DebugExt("Stopping host");
                        _hostControlOpsSubject.OnNext(HostControlDirectives.Stop);
                    }
                    else if (error is InvalidLicenseError)
                    {
                        s_log.DebugExt("Stopping host");
                        _hostControlOpsSubject.OnNext(HostControlDirectives.Stop);
                    }
                }
                else
                {
                    // Any response that is not a protocol error, including a successful one, ends
                    // the runtime error run.
                    _consecutiveRuntimeErrorCount = 0;
                }
            }
            catch (Exception ex)
            {
                s_log.ObserverMethod(() => "OnNext<IProtocolError>", ex);
            }
        }

        public void OnError(Exception exception)
        {
            Contract.Requires(exception != null);
            s_log.ObserverMethod(() => "OnError<IProtocolError>", exception);
        }

        public void OnCompleted()
        {
            s_log.ObserverMethod(() => "OnCompleted<IProtocolError>");
        }

        public IDisposable Subscribe(IObserver<HostControlDirectives> observer)
        {
            Contract.Requires(observer != null);
            var result = _hostControlOpsSubject.Subscribe(observer);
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

        public IDisposable Subscribe(IObserver<MetricControlDirectives> observer)
        {
            Contract.Requires(observer != null);
            var result = _metricControlOpsSubject.Subscribe(observer);
            Contract.Ensures(result != null);
            return result;
        }

        /// <summary>
        /// Disposes the three directive subjects; the error counts are left as they are.
        /// </summary>
        public void Dispose()
        {
            _hostControlOpsSubject.Dispose();
            _metricControlOpsSubject.Dispose();
            _metricIndexControlOpsSubject.Dispose();
        }


        private void DumpMetrics()
        {
            _metricControlOpsSubject.OnNext(MetricControlDirectives.Dump);
        }

        private void DumpMetricIndices()
        {
            _metricIndexControlOpsSubject.OnNext(MetricIndexControlDirectives.Dump);
        }
    }
}
