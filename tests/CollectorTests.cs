/*
 * Exercises the collector client against a collector that StandIn runs in this process on a port
 * picked by FreePort, and checks the Diagnostics directives that its replies produce. Config
 * builds every client configuration from one table of string settings, and each test replaces
 * entries by name. WaitFor polls for outcomes that arrive on other threads. One test drives the
 * full Pipelines with a rejected license, one replays a stale session through CollectorClientImpl
 * directly, and one checks the ping and raw HTTP probes of CollectorDiagnostic.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Net.Sockets;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using NewRelic.ServerMonitor.Core.Collector;
using NewRelic.ServerMonitor.Core.Collector.Configuration;
using NewRelic.ServerMonitor.Core.Collector.Diagnostics;
using NewRelic.ServerMonitor.Core.Hosting;
using NewRelic.ServerMonitor.Core.Packaging;
using NewRelic.ServerMonitor.Core.Pipelining;
using NewRelic.ServerMonitor.Core.Providers.System;
using NewRelic.ServerMonitor.Core.Serializing;
using StandIn = StandInCollector.Collector;
using Xunit;

namespace NewRelic.ServerMonitor.Core.Tests
{
    /// <summary>
    /// The collector session against the stand-in collector, hosted in this process on a free
    /// loopback port. Only the wrong license test uses the process-wide collector client.
    /// </summary>
    public class CollectorTests
    {
        internal static int FreePort()
        {
            // Port 0 lets the operating system pick an unused loopback port; the listener is
            // stopped at once so the collector can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the clock, so a condition that is already true
            // returns at once. Otherwise it is polled every 100 ms, and the test fails with "timed
            // out" once the limit passes, which is about 600 polls at the default 60 seconds.
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
                Thread.Sleep(100);
            }
        }

        internal static CollectorClientConfig Config(string address, string licenseKey, params string[] overrides)
        {
            // Every key gets a value, even an empty one. With a 2 second harvest and 1 second
            // sampling interval, a session sends traffic within seconds.
            var settings = new NameValueCollection
            {
                { "LicenseKey", licenseKey }, { "Host", "" }, { "Address", address }, { "UseSSL", "false" },
                { "ProxyAddress", "" }, { "ProxyUsername", "" }, { "ProxyPassword", "" }, { "LogLevel", "" },
                { "HarvestInterval", "00:00:02" }, { "SamplingInterval", "00:00:01" }, { "ProcessSamplingInterval", "00:00:00" },
                { "ContentTargetType", "Collector" }, { "CompressionAlgorithm", "Deflate" }, { "SerializeFormat", "Json" },
                { "DeserializeFormat", "Json" }, { "UseThreadSafeSilos", "true" }, { "ExcludeProcesses", "true" }, { "Labels", "" }
            };
            // Overrides are read as name, value pairs, and the indexer replaces the default or
            // adds an unknown name as a new key. An odd count throws IndexOutOfRangeException on
            // the missing value.
            for (var i = 0; i < overrides.Length; i += 2)
                settings[overrides[i]] = overrides[i + 1];
            return new CollectorClientConfig(settings);
        }

        [Fact]
        public void TheWebClientReadsBackTheHeadersItSet()
        {
            using (var client = new CollectorWebClient())
            {
                client.ContentType = new ContentType("application/json");
                client.ContentEncoding = ContentEncoding.Deflate;
                client.UserAgent = "agent/1";

                Assert.Equal("application/json", client.ContentType.MediaType);
                Assert.Equal(ContentEncoding.Deflate, client.ContentEncoding);
                Assert.Equal("agent/1", client.UserAgent);
            }
        }

        [Fact]
        public async Task AWrongLicenseKeyStopsTheHostAndFailsValidation()
        {
            using (var collector = new StandIn(FreePort(), "account-key", TextWriter.Null))
            {
                collector.Start();
                var configuration = Config(collector.Address, "wrong-key");
                // The configuration is registered process-wide before the pipelines start, and the
                // CollectorDiagnostic at the end is created with no configuration of its own.
                DI.ServiceContainer.AddService<ICollectorClientConfig>(configuration);
                var directives = new ConcurrentQueue<HostControlDirectives>();
                var diagnostics = Diagnostics.Diagnostics.GetInstance(configuration);
                // Directives are queued from whatever thread publishes them; ConcurrentQueue lets
                // WaitFor read them while they still arrive.
                diagnostics.Subscribe(Observer.Create<HostControlDirectives>(directives.Enqueue));

                // Disposing the pipelines as soon as Stop is seen ends the session before the
                // reply and the validation error are checked.
                using (new Pipelines(configuration, diagnostics))
                    WaitFor(() => directives.Contains(HostControlDirectives.Stop));

                // The latest connect reply recorded by the collector must carry the license error
                // type.
                Assert.Equal("LicenseException", (string)collector.Calls.Last(c => c.Method == "connect").Reply["exception"]["error_type"]);
                var error = await Assert.ThrowsAsync<ApplicationException>(() => new CollectorDiagnostic().ValidateLicenseKey(CancellationToken.None));
                Assert.Contains("license key", error.Message);
            }
        }

        [Fact]
        public async Task AStaleRunIdGivesForceRestart()
        {
            using (var collector = new StandIn(FreePort(), "account-key", TextWriter.Null))
            {
                collector.Start();
                // The client gets a factory that makes a new CollectorWebClient on each call.
                // Closing the session right after opening it leaves the run id stale, which is the
                // case the send below runs under.
                var client = new CollectorClientImpl(Config(collector.Address, "account-key"), new WMISystemInfoProvider(), () => new CollectorWebClient());
                await client.EstablishSessionAsync(CancellationToken.None);
                await client.CloseSessionAsync(CancellationToken.None);

                var metrics = new Aggregation.Cpu.CpuMetricTransformer().Transform(new Sampling.SampleSet(new Sampling.Cpu.UsageSample(DateTime.UtcNow, 1, 2)));
                // One CPU sample is packaged with a null index lookup and sent as JSON; the raw
                // reply is returned and reaches no diagnostics by itself.
                var reply = await client.SendContentAsync(new SerializedContent(new Version12RequestPackage(metrics, null), new JsonContentSerializer()), CancellationToken.None);

                var directives = new ConcurrentQueue<HostControlDirectives>();
                var diagnostics = new Diagnostics.Diagnostics();
                diagnostics.Subscribe(Observer.Create<HostControlDirectives>(directives.Enqueue));
                // Feeding the reply by hand to a fresh Diagnostics isolates the mapping: the
                // stale-session error must become exactly one Restart and nothing else.
                diagnostics.OnNext(new DeserializedResponse(reply, new JsonContentDeserializer()));

                Assert.Equal(HostControlDirectives.Restart, Assert.Single(directives));
            }
        }

        [Fact]
        public async Task TheCollectorIsPingedAndReachedOverHttp()
        {
            using (var collector = new StandIn(FreePort(), "account-key", TextWriter.Null))
            {
                collector.Start();
                var diagnostic = new CollectorDiagnostic();

                // Both probes must succeed against the local collector, while a path it does not
                // serve makes TestAltConnection throw WebException instead of returning false.
                Assert.True(await diagnostic.PingCollector("127.0.0.1", CancellationToken.None));
                Assert.True(await diagnostic.TestAltConnection(CancellationToken.None, "http://" + collector.Address + "/agent_listener/invoke_raw_method?method=get_redirect_host"));
                await Assert.ThrowsAsync<WebException>(() => diagnostic.TestAltConnection(CancellationToken.None, "http://" + collector.Address + "/elsewhere"));
            }
        }
    }
}
