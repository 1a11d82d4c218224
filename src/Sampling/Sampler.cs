/*
 * Turns a stream of DateTime values into a stream of sample sets. Each OnNext asks the provisioner
 * for samples at that time and pushes them through an Rx Subject to the current subscribers.
 * Exceptions are logged and swallowed so later values are still handled. Upstream errors and
 * completion are only logged and never forwarded to subscribers.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reactive.Subjects;
using log4net;

namespace NewRelic.ServerMonitor.Core.Sampling
{
    /// <summary>
    /// Takes samples and properly cascades the data (see Observer pattern).
    /// </summary>
    internal sealed class Sampler
        : ISampler
    {
        public Sampler(IProvisioner provisioner)
        {
            Contract.Requires(provisioner != null);

            _subject = new Subject<ISampleSet>();
            _provisioner = provisioner;
        }

        public void Dispose()
        {
            _subject.Dispose();
            _provisioner.Dispose();
        }

        #region IObserver<DateTime>

        public void OnNext(DateTime value)
        {
            try
            {
                var samples = _provisioner.TakeSamples(value);
                // Null or empty sets are dropped, so observers only receive sets with at least one
                // sample.
                if (samples != null && samples.Any())
                    _subject.OnNext(samples);
            }
            catch (Exception ex)
            {
                s_log.ObserverMethod(() => "OnNext<DateTime>", ex);
            }
        }

        public void OnError(Exception exception)
        {
            Contract.Requires(exception != null, "error != null");
            s_log.ObserverMethod(() => "OnError<DateTime>", exception);
        }

        public void OnCompleted()
        {
            s_log.ObserverMethod(() => "OnCompleted<DateTime>");
        }

        #endregion

        public IDisposable Subscribe(IObserver<ISampleSet> observer)
        {
            Contract.Requires(observer != null, "observer != null");
            Contract.Ensures(Contract.Result<IDisposable>() != null);

            // A plain Subject keeps no history, so a late subscriber sees only sets published
            // after it subscribed.
            return  _subject.Subscribe(observer);
        }

        #region Fields

        private readonly IProvisioner _provisioner;
        private readonly Subject<ISampleSet> _subject;
        private readonly static ILog s_log = DI.GetLogger<Sampler>();

        #endregion
    }
}
