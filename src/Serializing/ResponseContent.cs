/*
 * Holds response bytes with their byte and content encodings, and decodes them to text with
 * ByteEncoding on each AsString call.
 */
using System.Net.Mime;
using System.Text;

namespace NewRelic.ServerMonitor.Core.Serializing
{
	internal sealed class ResponseContent
		: IResponseContent, IContent
	{
		private readonly byte[] _content;

		public ResponseContent(byte[] content, Encoding byteEncoding, ContentEncoding contentEncoding) {
			_content = content;
			ByteEncoding = byteEncoding;
			ContentEncoding = contentEncoding;
		}
		
		/// <summary>
		/// Takes the source's bytes once at construction, so for a DeflatedContent the compression
		/// runs here rather than on each read.
		/// </summary>
		public ResponseContent(IContent content) : this(content.AsBytes(), content.ByteEncoding, content.ContentEncoding) { }

		#region IContent

		public Encoding ByteEncoding { get; set; }

		public ContentEncoding ContentEncoding { get; private set; }

		public ContentType ContentType { get; private set; }

		/// <summary>
		/// Returns the stored array itself, so changes a caller makes to it show up in later reads.
		/// </summary>
		public byte[] AsBytes() { return _content; }

		public string AsString()
		{
			return ByteEncoding.GetString(_content);
		}

		#endregion
	}
}
