/*
 * Serializes any object to a JSON string using Json.NET's default settings and reports Json as its
 * format.
 */
using Newtonsoft.Json;

namespace NewRelic.ServerMonitor.Core.Serializing
{
	internal class JsonContentSerializer : IContentSerializer
	{
		public SerializeFormat Format
		{
			get { return SerializeFormat.Json; }
		}

		public string Serialize(object @object)
		{
			return JsonConvert.SerializeObject(@object);
		}
	}
}
