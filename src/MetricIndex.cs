/*
 * Holds one metric index key and its integer value, both settable.
 */
namespace NewRelic.ServerMonitor.Core
{
    public sealed class MetricIndex
    {
        public MetricIndexKey Key { get; set; }
        public int Value { get; set; }
    }
}
