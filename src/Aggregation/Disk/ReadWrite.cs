/*
 * Three-member enum choosing reads, writes or Both; Both is the zero default.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
    public enum ReadWrite
    {
        Both,
        Read,
        Write
    }
}
