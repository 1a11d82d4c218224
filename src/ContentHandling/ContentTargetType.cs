namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    /// <summary>
    /// Three content targets, Collector, Logging or ChaosMonkey; Collector is the zero default.
    /// </summary>
    public enum ContentTargetType
    {
        Collector,
        Logging,
        ChaosMonkey
    }
}
