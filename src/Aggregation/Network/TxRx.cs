/*
 * Three-member enum selecting transmitted traffic, received traffic or Both; Both is the zero
 * default.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Network
{
    public enum TxRx
    {
        Both,
        Transmitted,
        Received
    }
}
