namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// Single-member enum, so Dump is both its only command and its default.
    /// </summary>
    public enum MetricIndexControlDirectives
    {
        Dump
    }
}
