using log4net;

namespace NewRelic.ServerMonitor.Core.Collector.Configuration
{
    /// <summary>
    /// Set-only counterpart of ten IConfiguration properties, so settings can be written through it
    /// but not read back; it has no interval, format or silo settings.
    /// </summary>
    public interface ICollectorClientSettingsWritable 
    {
        string ProxyAddress { set; }
        string ProxyUsername { set; }
        string ProxyPassword { set; }
        string LicenseKey { set; }
        bool UseSSL { set;  }
        string Host { set; }
        string Address { set; }
        string LogLevel { set; }
        bool ExcludeProcesses { set; }
        string LabelsString { set; }
    }
}
