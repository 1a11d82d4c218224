/*
 * Gives a response's text at once, but parses it into an object only on the first AsObject call
 * and reuses that result afterwards.
 */
using System;
using System.Diagnostics.Contracts;

namespace NewRelic.ServerMonitor.Core.Serializing
{
	internal class DeserializedResponse : IResponse
	{
		public DeserializedResponse(IResponseContent content, IContentDeserializer deserializer)
		{
            // The lambda reads _content when it runs, not now, so assigning the field on the next
            // line is in time.
            _objectLazy = new Lazy<object>(() => deserializer.Deserialize(_content.AsString()));
			_content = content;
		}

		public object AsObject() { return _objectLazy.Value; }
		public string AsString() { return _content.AsString(); }

		private readonly IResponseContent _content;
		private readonly Lazy<object> _objectLazy;
	}
}
