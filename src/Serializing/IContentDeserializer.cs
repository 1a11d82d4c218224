/*
 * Internal contract that turns a string into an object and reports the format it reads.
 */
using Newtonsoft.Json;

namespace NewRelic.ServerMonitor.Core.Serializing
{
    internal interface IContentDeserializer
    {
        SerializeFormat Format { get; }
        object Deserialize(string content);
    }
}
