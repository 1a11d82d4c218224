/*
 * Builds the monitor's settings from an appSettings collection and answers the questions the
 * collector client asks of them. Every value read through Parse is required: a missing key hands
 * null to bool.Parse, TimeSpan.Parse or Enum.Parse, which throw ArgumentNullException. Parse then
 * turns that, like any FormatException, ArgumentException or OverflowException, into a
 * ConfigurationErrorsException. Plain strings may be absent, except that LicenseKey defaults to
 * empty and Host to the machine name. The collector address starts as Address and can be
 * redirected later. GetHostEndpoint always uses the current address to build each request URI.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using log4net;
using log4net.Util;
using NewRelic.ServerMonitor.Core.Compressing;
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Diagnostics;
using NewRelic.ServerMonitor.Core.Serializing;

namespace NewRelic.ServerMonitor.Core.Collector.Configuration
{
    /// <summary>
    /// The settings read from the program's appSettings, keyed by the member names of
    /// IConfiguration; a value that does not parse throws ConfigurationErrorsException naming it.
    /// </summary>
    public class CollectorClientConfig : ICollectorClientConfig
    {
        private const string EndpointPath = "/agent_listener/invoke_raw_method";
        private const int ProtocolVersion = 12; // the Version12RequestPackage format

        private static readonly ILog s_log = DI.GetLogger<CollectorClientConfig>();

        /// <summary>
        /// Labels are parsed on the first read of Labels and the result is reused afterwards.
        /// </summary>
        private readonly Lazy<IEnumerable<IDictionary<string, string>>> _labelsLazy;
        /// <summary>
        /// Starts as Address, is replaced by RedirectCollectorAddress, and is read by
        /// GetHostEndpoint and ToString.
        /// </summary>
        private string _collectorAddress;

        public CollectorClientConfig(NameValueCollection settings)
        {
            // Never null, so Mask and Uri.EscapeDataString always receive a string.
            LicenseKey = settings["LicenseKey"] ?? string.Empty;
            // Both a missing and an empty Host fall back to Environment.MachineName.
            Host = string.IsNullOrEmpty(settings["Host"]) ? Environment.MachineName : settings["Host"];
            Address = settings["Address"];
            UseSSL = Parse(settings, "UseSSL", bool.Parse);
            ProxyAddress = settings["ProxyAddress"];
            ProxyUsername = settings["ProxyUsername"];
            ProxyPassword = settings["ProxyPassword"];
            LogLevel = settings["LogLevel"];
            HarvestInterval = Parse(settings, "HarvestInterval", TimeSpan.Parse);
            SamplingInterval = Parse(settings, "SamplingInterval", TimeSpan.Parse);
            ProcessSamplingInterval = Parse(settings, "ProcessSamplingInterval", TimeSpan.Parse);
            ContentTargetType = Parse(settings, "ContentTargetType", ParseEnum<ContentTargetType>);
            CompressionAlgorithm = Parse(settings, "CompressionAlgorithm", ParseEnum<CompressionAlgorithm>);
            SerializeFormat = Parse(settings, "SerializeFormat", ParseEnum<SerializeFormat>);
            DeserializeFormat = Parse(settings, "DeserializeFormat", ParseEnum<SerializeFormat>);
            UseThreadSafeSilos = Parse(settings, "UseThreadSafeSilos", bool.Parse);
            // The setting is parsed first; when it is true the || skips ProcessIsDisabled, so its
            // warning is not logged.
            ExcludeProcesses = Parse(settings, "ExcludeProcesses", bool.Parse)
                || DisabledCountersDiagnostics.ProcessIsDisabled(message => s_log.WarnExt(message));
            LabelsString = settings["Labels"];

            // The lambda reads LabelsString when Labels is first read, not here.
            _labelsLazy = new Lazy<IEnumerable<IDictionary<string, string>>>(() => LabelParser.TryParseLabels(LabelsString));
            _collectorAddress = Address;
        }

        public string ProxyAddress { get; private set; }
        public string ProxyUsername { get; private set; }
        public string ProxyPassword { get; private set; }
        public string LicenseKey { get; private set; }
        public bool UseSSL { get; private set; }
        public string Host { get; private set; }
        public string Address { get; private set; }
        public string LogLevel { get; private set; }
        public TimeSpan HarvestInterval { get; private set; }
        public TimeSpan SamplingInterval { get; private set; }
        public TimeSpan ProcessSamplingInterval { get; private set; }
        public ContentTargetType ContentTargetType { get; private set; }
        public CompressionAlgorithm CompressionAlgorithm { get; private set; }
        public SerializeFormat SerializeFormat { get; private set; }
        public SerializeFormat DeserializeFormat { get; private set; }
        public bool UseThreadSafeSilos { get; private set; }
        public bool ExcludeProcesses { get; private set; }
        public IEnumerable<IDictionary<string, string>> Labels { get { return _labelsLazy.Value; } }
        public string LabelsString { get; private set; }

        /// <summary>
        /// Only a positive interval overrides the sampling interval.
        /// </summary>
        public bool UseSamplingOverride(TimeSpan proposal)
        {
            // A proposal of zero or a negative TimeSpan gives false and leaves the sampling
            // interval as it is.
            return proposal > TimeSpan.Zero;
        }

        public string GetCollectorAddress()
        {
            return _collectorAddress;
        }

        public void RedirectCollectorAddress(string redirectAddress)
        {
            _collectorAddress = redirectAddress;
        }

        /// <summary>
        /// E.g. http://collector:8081/agent_listener/invoke_raw_method?method=metric_data&amp;...;
        /// an address without a port takes the scheme's port.
        /// </summary>
        public Uri GetHostEndpoint(string method, string session = null)
        {
            // "collector:8081" splits into host "collector" and port 8081. A lone "collector"
            // takes the port of Port.HTTPS or Port.HTTP depending on UseSSL. A port part that is
            // not a number makes int.Parse throw.
            var address = GetCollectorAddress().Split(':');
            var port = address.Length > 1 ? int.Parse(address[1]) : (int)(UseSSL ? Port.HTTPS : Port.HTTP);

            // Method name and license key are escaped for the query; the protocol version is
            // always 12.
            var query = string.Format("method={0}&license_key={1}&marshal_format=json&protocol_version={2}",
                Uri.EscapeDataString(method), Uri.EscapeDataString(LicenseKey), ProtocolVersion);
            // Only calls made within a session carry run_id.
            if (session != null)
                query += "&run_id=" + Uri.EscapeDataString(session);

            return new UriBuilder(UseSSL ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, address[0], port, EndpointPath) { Query = query }.Uri;
        }

        public IWebProxy GetWebProxy()
        {
            // No ProxyAddress means no proxy object at all, rather than one with an empty address.
            if (string.IsNullOrEmpty(ProxyAddress))
                return null;

            var proxy = new WebProxy(ProxyAddress);
            // Credentials are attached only when a user name is set; the password may still be
            // null.
            if (!string.IsNullOrEmpty(ProxyUsername))
                proxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
            return proxy;
        }

        public override string ToString()
        {
            // Uses the current collector address, so a redirect shows up in later output.
            return string.Format("LicenseKey={0} Host={1} Address={2} UseSSL={3} ProxyAddress={4} ProxyUsername={5} ProxyPassword={6} LogLevel={7} HarvestInterval={8} SamplingInterval={9} ProcessSamplingInterval={10} ContentTargetType={11} CompressionAlgorithm={12} SerializeFormat={13} DeserializeFormat={14} UseThreadSafeSilos={15} ExcludeProcesses={16} Labels={17}",
                Mask(LicenseKey, 4), Host, GetCollectorAddress(), UseSSL, ProxyAddress, ProxyUsername, Mask(ProxyPassword, 0), LogLevel,
                HarvestInterval, SamplingInterval, ProcessSamplingInterval, ContentTargetType, CompressionAlgorithm, SerializeFormat, DeserializeFormat,
                UseThreadSafeSilos, ExcludeProcesses, LabelsString);
        }

        private static string Mask(string secret, int shown)
        {
            // Mask("abcdef12", 4) gives "abcd****", Mask("ab", 4) gives "ab****", and with shown 0
            // only "****" remains; null and empty come back unchanged.
            return string.IsNullOrEmpty(secret) ? secret : secret.Substring(0, Math.Min(shown, secret.Length)) + "****";
        }

        private static T Parse<T>(NameValueCollection settings, string key, Func<string, T> parse)
        {
            try
            {
                // ArgumentNullException from a missing key derives from ArgumentException and so
                // is caught here too; other exception types pass through unchanged.
                return parse(settings[key]);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                throw new ConfigurationErrorsException(string.Format("Setting {0} '{1}' is not valid: {2}", key, settings[key], e.Message), e);
            }
        }

        private static T ParseEnum<T>(string value)
        {
            // Enum.Parse is case-sensitive here and also accepts a numeric string, even one that
            // names no member.
            return (T)Enum.Parse(typeof(T), value);
        }
    }
}
