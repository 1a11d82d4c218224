/*
 * Two-member enum, System and User, choosing a CPU usage metric kind; System is the zero default.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Cpu
{
    public enum UsageMetricType
    {
        System,
        User
    }
}
