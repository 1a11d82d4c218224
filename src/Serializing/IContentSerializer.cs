/*
 * Turns any object into a string and reports the format it writes.
 */
namespace NewRelic.ServerMonitor.Core.Serializing
{
    public interface IContentSerializer
    {
        SerializeFormat Format { get; }
        string Serialize(object @object);
    }
}
