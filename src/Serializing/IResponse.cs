/*
 * A response that can be read either as an object or as a string.
 */
namespace NewRelic.ServerMonitor.Core.Serializing
{
    public interface IResponse
    {
        object AsObject();
        string AsString();
    }
}
