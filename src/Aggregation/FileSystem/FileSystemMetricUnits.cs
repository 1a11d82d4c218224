/*
 * Two-member enum choosing kilobytes or megabytes; Kilobytes is the zero default.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.FileSystem
{
    public enum FileSystemMetricUnits
    {
        Kilobytes,
        Megabytes
    }
}
