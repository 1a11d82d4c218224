/*
 * Two-member enum, Bytes and Counts, choosing the unit of disk rate metrics.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
    public enum RateMetricType
    {
        Bytes,
        Counts
    }
}
