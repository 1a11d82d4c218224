/*
 * Drives a complete MetricsPipeline built from real aggregation, packaging, serialization,
 * compression and deserialization stages, and each test supplies its own contents handler. Samples
 * go straight into the shared MetricAggregator, and a Publish directive starts each send. The
 * tests then inspect what the handler received and what is left in the metric and index silos.
 * FakeHandler answers inside its own OnNext, so those tests assert as soon as Harvest returns,
 * while the logging test waits up to ten seconds for a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NewRelic.ServerMonitor.Core.Aggregation;
using NewRelic.ServerMonitor.Core.Aggregation.Cpu;
using NewRelic.ServerMonitor.Core.Compressing;
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Packaging;
using NewRelic.ServerMonitor.Core.Pipelining;
using NewRelic.ServerMonitor.Core.Scheduling;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Serializing;
using Xunit;
using CpuSample = NewRelic.ServerMonitor.Core.Sampling.Cpu.UsageSample;

namespace NewRelic.ServerMonitor.Core.Tests
{
    /// <summary>
    /// Runs harvests through MetricsPipeline; publishing is triggered with the Publish directive
    /// instead of waiting for the harvest timer.
    /// </summary>
    public class HarvestTests
    {
        private readonly MetricsSilo _metricsSilo = new MetricsSilo();
        private readonly ConcurrentMetricIndexSilo _indexSilo = new ConcurrentMetricIndexSilo();
        /// <summary>
        /// The aggregator and both silos are shared with the pipeline's factories, so the test can
        /// feed metrics in and check what the pipeline leaves behind.
        /// </summary>
        private readonly MetricAggregator _aggregator;

        public HarvestTests()
        {
            _aggregator = new MetricAggregator(_metricsSilo);
        }

        private IMetricsPipeline CreatePipeline(IContentsHandler handler)
        {
            // The one hour interval keeps the timer from publishing during a test. The packager
            // reads ids from _indexSilo when it packages, so ids merged from one reply change the
            // next request.
            return MetricsPipeline.Create(
                TimeSpan.FromHours(1),
                Scheduler.WithInterval,
                () => _aggregator,
                () => new MetricIndexAggregator(_indexSilo),
                () => new Packager(metrics => new Version12RequestPackage(metrics, _indexSilo.Get)),
                () => new Serializer(new JsonContentSerializer()),
                () => new Compressor(CompressionAlgorithm.Deflate),
                () => handler,
                () => new Deserializer(new JsonContentDeserializer(), (c, r, f) => new Version12ResultPackage(c, r, f)),
                () => new ResultHandler(),
                () => new Diagnostics.Diagnostics());
        }

        /// <summary>
        /// The casts choose which observer interface of the aggregator receives each value: first
        /// the metrics of one CPU sample, then the Publish directive that sends them.
        /// </summary>
        private void Harvest(float user)
        {
            ((IObserver<IMetrics>)_aggregator).OnNext(new CpuMetricTransformer().Transform(new SampleSet(new CpuSample(DateTime.UtcNow, 1, user))));
            ((IObserver<MetricControlDirectives>)_aggregator).OnNext(MetricControlDirectives.Publish);
        }

        private static JArray Entries(IContent content)
        {
            // Element 3 of the serialized request array holds the metric entries, each a name
            // object or numeric id at index 0 followed by its values.
            return (JArray)JArray.Parse(content.AsString())[3];
        }

        [Fact]
        public async Task HarvestIsPackagedSerializedDeflatedAndHandedToTheLoggingTarget()
        {
            var handler = new ContentsHandler(ContentTargetType.Logging);
            var result = new TaskCompletionSource<IContentsHandlerResult>();
            using (CreatePipeline(handler))
            using (handler.Subscribe(Observer.Create<IContentsHandlerResult>(r => result.TrySetResult(r))))
            {
                Harvest(25);

                // WhenAny returning the result task, not the delay, shows that a result arrived
                // within ten seconds.
                Assert.Same(result.Task, await Task.WhenAny(result.Task, Task.Delay(TimeSpan.FromSeconds(10))));
                var request = (await result.Task).Request;
                // The logging target gives back the request it was handed but no response.
                Assert.Null((await result.Task).Response);
                Assert.Equal(ContentEncoding.Deflate, request.ContentEncoding);
                var entries = Entries(request);
                // One CPU sample yields two entries, the user and system percentages.
                Assert.Equal(2, entries.Count);
                var user = entries.Single(e => (string)e[0]["name"] == "System/CPU/User/percent");
                // For a user value of 25 the six numbers are 1, 25, 0, 25, 25 and 625, and 625 is
                // 25 squared.
                Assert.Equal(new[] { 1d, 25d, 0d, 25d, 25d, 625d }, user[1].Select(v => (double)v));
            }
        }

        [Fact]
        public void MetricIdsFromAReplyAreSentInsteadOfNamesNextTime()
        {
            // The reply assigns id 7 to the user metric only, so the system metric must keep its
            // name.
            var handler = new FakeHandler(content => "{\"return_value\": [[{\"name\": \"System/CPU/User/percent\", \"scope\": \"\"}, 7]]}");
            using (CreatePipeline(handler))
            {
                Harvest(25);
                Assert.Equal(7, _indexSilo.Get(new MetricIndexKey { Name = "System/CPU/User/percent" }).Value);

                Harvest(30);

                // Sent[1] is the second harvest, packaged after the id was merged.
                var entries = Entries(handler.Sent[1]);
                Assert.Contains(entries, e => e[0].Type == JTokenType.Integer && (int)e[0] == 7);
                Assert.Contains(entries, e => e[0].Type == JTokenType.Object && (string)e[0]["name"] == "System/CPU/System/percent");
            }
        }

        [Fact]
        public void ARecoverableFaultResendsTheBatch()
        {
            var handler = new FakeHandler(content => null, new WebException("unreachable"));
            using (CreatePipeline(handler))
            {
                Harvest(25);
                // Clearing the fault and publishing again with no new samples must resend
                // identical entries, which shows the failed batch was kept.
                handler.Fault = null;
                ((IObserver<MetricControlDirectives>)_aggregator).OnNext(MetricControlDirectives.Publish);

                Assert.Equal(2, handler.Sent.Count);
                Assert.Equal(Entries(handler.Sent[0]).ToString(), Entries(handler.Sent[1]).ToString());
            }
        }

        [Fact]
        public void ANonRecoverableErrorDumpsTheMetricsAndTheIndices()
        {
            var key = new MetricIndexKey { Name = "System/CPU/User/percent" };
            // The index silo is seeded with id 7 so that its removal can be checked.
            _indexSilo.Merge(new MetricIndices(new MetricIndex { Key = key, Value = 7 }));
            var handler = new FakeHandler(content =>
            {
                // metrics sampled while the batch was on its way
                ((IObserver<IMetrics>)_aggregator).OnNext(new CpuMetricTransformer().Transform(new SampleSet(new CpuSample(DateTime.UtcNow, 1, 2))));
                return "{\"exception\": {\"message\": \"Invalid license key\", \"error_type\": \"Agent::LicenseException\"}}";
            });
            using (CreatePipeline(handler))
            {
                // The license error must clear the index and empty the metrics silo, including the
                // sample the handler adds mid-send.
                Harvest(25);

                Assert.Null(_indexSilo.Get(key));
                Assert.Equal(0, _metricsSilo.Get(false).Count);
            }
        }

        /// <summary>
        /// Stands in for the collector: answers each content at once with the reply the function
        /// gives, or with a fault the way ContentsHandler reports one.
        /// </summary>
        private class FakeHandler : IContentsHandler
        {
            /// <summary>
            /// Results are pushed through this subject to the pipeline's subscription
            /// synchronously, from inside OnNext.
            /// </summary>
            private readonly Subject<IContentsHandlerResult> _subject = new Subject<IContentsHandlerResult>();
            private readonly Func<IContent, string> _reply;

            public FakeHandler(Func<IContent, string> reply, Exception fault = null)
            {
                _reply = reply;
                Fault = fault;
            }

            public Exception Fault { get; set; }
            public List<IContent> Sent { get; } = new List<IContent>();

            /// <summary>
            /// Every content is recorded in Sent before it is answered, faulted or not. While a
            /// fault is set the reply function is never called, and the request itself is wrapped
            /// as the response.
            /// </summary>
            public void OnNext(IContents value)
            {
                foreach (var content in value)
                {
                    Sent.Add(content);
                    _subject.OnNext(Fault != null
                        ? new ContentsHandlerResult(content, new ResponseContent(content), new ExceptionFault(Fault))
                        : new ContentsHandlerResult(content, new ResponseContent(Encoding.UTF8.GetBytes(_reply(content)), Encoding.UTF8, ContentEncoding.Identity), null));
                }
            }

            public void OnError(Exception error) { }
            public void OnCompleted() { }
            public IDisposable Subscribe(IObserver<IContentsHandlerResult> observer) { return _subject.Subscribe(observer); }
            public void Dispose() { _subject.Dispose(); }
        }
    }
}
