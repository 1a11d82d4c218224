/*
 * Feeds collector replies into Diagnostics and records which host, metric and index directives it
 * publishes in response. xUnit builds a new instance per test, so each test starts with a fresh
 * Diagnostics and empty lists.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Text;
using NewRelic.ServerMonitor.Core.Hosting;
using NewRelic.ServerMonitor.Core.Serializing;
using Xunit;

namespace NewRelic.ServerMonitor.Core.Tests
{
    public class DiagnosticsTests
    {
        private readonly Diagnostics.Diagnostics _diagnostics = new Diagnostics.Diagnostics();
        private readonly List<HostControlDirectives> _host = new List<HostControlDirectives>();
        private readonly List<MetricControlDirectives> _metrics = new List<MetricControlDirectives>();
        private readonly List<MetricIndexControlDirectives> _indices = new List<MetricIndexControlDirectives>();

        public DiagnosticsTests()
        {
            _diagnostics.Subscribe(Observer.Create<HostControlDirectives>(_host.Add));
            _diagnostics.Subscribe(Observer.Create<MetricControlDirectives>(_metrics.Add));
            _diagnostics.Subscribe(Observer.Create<MetricIndexControlDirectives>(_indices.Add));
        }

        internal static IResponse Reply(string json)
        {
            // The JSON text is encoded as UTF-8 with identity encoding and read back through the
            // JSON deserializer.
            return new DeserializedResponse(new ResponseContent(Encoding.UTF8.GetBytes(json), Encoding.UTF8, ContentEncoding.Identity), new JsonContentDeserializer());
        }

        internal static IResponse Error(string errorType)
        {
            // The error type is spliced into the exception object unchanged, and the message is
            // always "m".
            return Reply("{\"exception\": {\"message\": \"m\", \"error_type\": \"" + errorType + "\"}}");
        }

        [Fact]
        public void TheEleventhConsecutiveRuntimeErrorDumps()
        {
            // Ten consecutive runtime errors stay below the threshold. Only the eleventh triggers
            // one Dump each for metrics and indices, and it leaves the host alone.
            for (var i = 0; i < 10; i++)
                _diagnostics.OnNext(Error("Agent::RuntimeError"));
            Assert.Empty(_metrics);

            _diagnostics.OnNext(Error("Agent::RuntimeError"));

            Assert.Equal(MetricControlDirectives.Dump, Assert.Single(_metrics));
            Assert.Equal(MetricIndexControlDirectives.Dump, Assert.Single(_indices));
            Assert.Empty(_host);
        }

        [Fact]
        public void AReplyThatIsNoErrorResetsTheRuntimeErrorCount()
        {
            for (var i = 0; i < 10; i++)
                _diagnostics.OnNext(Error("RuntimeError"));
            // A successful reply between errors restarts the count, so the eleventh error overall
            // is only the first in a row and dumps nothing.
            _diagnostics.OnNext(Reply("{\"return_value\": []}"));
            _diagnostics.OnNext(Error("RuntimeError"));

            Assert.Empty(_metrics);
        }

        [Theory]
        [InlineData("Agent::ForceRestartException", HostControlDirectives.Restart)]
        [InlineData("Agent::ForceDisconnectException", HostControlDirectives.Stop)]
        [InlineData("Agent::LicenseException", HostControlDirectives.Stop)]
        public void CollectorErrorsDirectTheHost(string errorType, HostControlDirectives expected)
        {
            // Each of these error types maps to exactly one host directive and never dumps
            // metrics.
            _diagnostics.OnNext(Error(errorType));

            Assert.Equal(expected, Assert.Single(_host));
            Assert.Empty(_metrics);
        }

        [Fact]
        public void OtherErrorsOnlyLog()
        {
            // An unrecognised error type produces no directive of any kind.
            _diagnostics.OnNext(Error("Agent::SomethingElse"));

            Assert.Empty(_host);
            Assert.Empty(_metrics);
        }
    }
}
