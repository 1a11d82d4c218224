namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// Two metrics commands, Dump and Publish; Dump is the zero default.
    /// </summary>
    public enum MetricControlDirectives
    {
        Dump,
        Publish
    }
}
