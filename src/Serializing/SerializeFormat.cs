/*
 * Serialization formats; Json is the only member and so also the default.
 */
namespace NewRelic.ServerMonitor.Core.Serializing
{
    public enum SerializeFormat
    {
        Json
    }
}
