/*
 * Checks how CollectorClientConfig turns the string settings from CollectorTests.Config into
 * collector endpoints, an optional web proxy, named parse errors and a masked log line.
 */
using System.Configuration;
using System.Net;
using Xunit;

namespace NewRelic.ServerMonitor.Core.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void TheEndpointFollowsTheSettingsAndTheRedirect()
        {
            var configuration = CollectorTests.Config("collector.test:8081", "account key");

            // The license key is percent-encoded, so the space becomes %20. run_id is appended
            // only when one is passed, as the connect endpoint below shows.
            Assert.Equal("http://collector.test:8081/agent_listener/invoke_raw_method?method=metric_data&license_key=account%20key&marshal_format=json&protocol_version=12&run_id=42",
                configuration.GetHostEndpoint("metric_data", "42").AbsoluteUri);

            // A redirect replaces the configured address for every later endpoint.
            configuration.RedirectCollectorAddress("other.test:9000");
            Assert.Equal("other.test:9000", configuration.GetCollectorAddress());
            Assert.Equal("http://other.test:9000/agent_listener/invoke_raw_method?method=connect&license_key=account%20key&marshal_format=json&protocol_version=12",
                configuration.GetHostEndpoint("connect").AbsoluteUri);

            // With no port in the address, the port follows the scheme: 443 when UseSSL is true,
            // 80 otherwise.
            var secure = CollectorTests.Config("collector.test", "k", "UseSSL", "true").GetHostEndpoint("connect");
            Assert.Equal("https", secure.Scheme);
            Assert.Equal(443, secure.Port);
            Assert.Equal(80, CollectorTests.Config("collector.test", "k").GetHostEndpoint("connect").Port);
        }

        [Fact]
        public void TheProxyIsBuiltOnlyWhenAnAddressIsSet()
        {
            Assert.Null(CollectorTests.Config("collector.test", "k").GetWebProxy());

            var proxy = (WebProxy)CollectorTests.Config("collector.test", "k", "ProxyAddress", "http://proxy.test:3128/", "ProxyUsername", "user", "ProxyPassword", "secret").GetWebProxy();
            Assert.Equal("proxy.test", proxy.Address.Host);
            Assert.Equal("secret", ((NetworkCredential)proxy.Credentials).Password);

            // An address with no username yields a proxy whose Credentials stay null.
            Assert.Null(CollectorTests.Config("collector.test", "k", "ProxyAddress", "http://proxy.test:3128/").GetWebProxy().Credentials);
        }

        [Fact]
        public void ASettingThatDoesNotParseIsNamed()
        {
            // The error message names both the setting and the value it rejected.
            var error = Assert.Throws<ConfigurationErrorsException>(() => CollectorTests.Config("collector.test", "k", "HarvestInterval", "soon"));
            Assert.Contains("HarvestInterval 'soon'", error.Message);

            Assert.Throws<ConfigurationErrorsException>(() => CollectorTests.Config("collector.test", "k", "CompressionAlgorithm", "Zip"));
        }

        [Fact]
        public void TheLogLineHidesTheSecrets()
        {
            // Only the first four characters of the license key remain in the text, followed by
            // asterisks, and the proxy password does not appear at all.
            var line = CollectorTests.Config("collector.test", "0123456789abcdef", "ProxyPassword", "secret").ToString();

            Assert.Contains("LicenseKey=0123****", line);
            Assert.DoesNotContain("secret", line);
        }
    }
}
