/*
 * Three-member enum for network rate units, Bytes, Packets or Errors; Bytes is the zero default.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Network
{
    public enum RateMetricType
    {
        Bytes,
        Packets,
        Errors
    }
}
