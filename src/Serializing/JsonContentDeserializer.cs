/*
 * Parses a JSON response body into one of three results, tried in this order. It returns a
 * ProtocolError when the body is an exception object, and MetricIndices when the body is a list of
 * registered metric names and ids. Otherwise it returns JsonConvert's general object. Each check
 * walks its own reader over the same parsed token.
 */
using System.Diagnostics.Contracts;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NewRelic.ServerMonitor.Core.ProtocolErrors;

namespace NewRelic.ServerMonitor.Core.Serializing
{
	internal class JsonContentDeserializer
		: IContentDeserializer
	{
		public SerializeFormat Format
		{
			get { return SerializeFormat.Json; }
		}

		public object Deserialize(string content)
		{
			var jToken = JToken.Parse(content);

			var protocolError = CrackAnyProtocolError(jToken);
			if (protocolError != null)
				return protocolError;

			var metricIndices = CrackAnyMetricIds(jToken);
			if (metricIndices != null)
				return metricIndices;

			return JsonConvert.DeserializeObject(content);
		}

		private static ProtocolError CrackAnyProtocolError(JToken jToken)
		{
			using (var reader = jToken.CreateReader())
			{
				if (!reader.Read())
					return null; // object start
				if (reader.TokenType != JsonToken.StartObject)
					return null;

				if (!reader.Read())
					return null; // string is exception name
				if (reader.TokenType != JsonToken.PropertyName)
					return null;
				var exceptionToken = reader.Value as string;
				if (exceptionToken != "exception")
					return null;

				if (!reader.Read())
					return null; // object is exception details
				if (reader.TokenType != JsonToken.StartObject)
					return null;

				if (!reader.Read())
					return null; // token is exception reason
				if (reader.TokenType != JsonToken.PropertyName)
					return null;
				// The property names inside the exception object are not checked: the first value
				// is the reason and the second is the message, and the factory receives the
				// message first. For example, {"exception":{"t":"Bad","m":"no key"}} gives reason
				// "Bad" and message "no key".
				string exceptionReason = reader.ReadAsString();

				if (!reader.Read())
					return null; // string is exception message
				string exceptionMessage = reader.ReadAsString();

				// If either value reads as null, the error carries the whole JSON text instead.
				if (exceptionMessage == null || exceptionReason == null)
					return ProtocolErrorFactory.Create("UnexpectedProtocolResponse", jToken.ToString());
				
				return ProtocolErrorFactory.Create(exceptionMessage, exceptionReason);
			}
		}

		private static MetricIndices CrackAnyMetricIds(JToken jToken)
		{
			var metricIndices = new MetricIndices();

			using (var reader = jToken.CreateReader())
			{
				if (!reader.Read())
					return null; // object start
				if (!reader.Read())
					return null; // string is metric ID
				string returnValueToken = reader.Value as string;
				if (returnValueToken != "return_value")
					return null;

				if (!reader.Read())
					return null; // object is array of registered metric names/IDs
				if (reader.TokenType != JsonToken.StartArray)
					return null;
				
				// Each entry is read as an inner array such as [{"name":"CPU/User","scope":""},7].
				// The object's first two property values become name and scope, and the next value
				// is the id, giving key (CPU/User, null) and value 7.
				while (reader.Read())
				{
					// An empty return_value array still returns an empty, non-null MetricIndices.
					if (reader.TokenType == JsonToken.EndArray)
						return metricIndices;

					if (reader.TokenType != JsonToken.StartArray)
						return null; // array start

					if (!reader.Read())
						return null; // array start

					if (!reader.Read())
						return null;

					string metricName = reader.ReadAsString();
					if (!reader.Read())
						return null; // array cont

					// scopes
					string scopeName = reader.ReadAsString();
					if (string.IsNullOrWhiteSpace(scopeName))
						scopeName = null;

					// id
					reader.Read();
					var id = reader.ReadAsInt32();
					// A single id that is not an integer discards the whole list, and Deserialize
					// falls through to JsonConvert.
					if (!id.HasValue)
						return null;
					
					metricIndices.Add(new MetricIndex { Key = new MetricIndexKey { Name = metricName, Scope = scopeName }, Value = id.Value});

					reader.Read(); // array end
				}
			}

			return metricIndices;
		}
	}
}
