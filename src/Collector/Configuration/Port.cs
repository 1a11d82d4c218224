/*
 * HTTP and HTTPS, each with its standard port number as the enum value.
 */
namespace NewRelic.ServerMonitor.Core.Collector.Configuration
{
    public enum Port
    {
        HTTP = 80,
        HTTPS = 443
    }
}
