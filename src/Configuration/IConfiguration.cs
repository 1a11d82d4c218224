/*
 * Read-only typed view of the settings: proxy address and credentials, license key, SSL flag,
 * collector host and address, log level, the harvest interval and two sampling intervals, content
 * target, compression, serialize and deserialize formats, silo thread safety, process exclusion
 * and labels. Labels come both parsed, as a sequence of string dictionaries, and raw as
 * LabelsString. UseSamplingOverride takes a proposed interval and returns a yes or no answer.
 */
using System;
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Collector;
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Compressing;
using NewRelic.ServerMonitor.Core.Serializing;

namespace NewRelic.ServerMonitor.Core.Configuration
{
    /// <summary>
    /// A high level strongly typed interface for accessing the configuration.
    /// </summary>
    public interface IConfiguration
    {
        string ProxyAddress { get; }
        string ProxyUsername { get; }
        string ProxyPassword { get; }
        string LicenseKey { get; }
        bool UseSSL { get; }
        string Host { get; }
        string Address { get; }
        string LogLevel { get; }
        TimeSpan HarvestInterval { get; }
        TimeSpan SamplingInterval { get; }
        TimeSpan ProcessSamplingInterval { get; }
        ContentTargetType ContentTargetType { get; }
        CompressionAlgorithm CompressionAlgorithm { get; }
        SerializeFormat SerializeFormat { get; }
        SerializeFormat DeserializeFormat { get; }
        bool UseThreadSafeSilos { get; }
        bool ExcludeProcesses { get; }
        bool UseSamplingOverride(TimeSpan proposal);
        IEnumerable<IDictionary<string, string>> Labels { get; }
        string LabelsString { get; }
    }
}
