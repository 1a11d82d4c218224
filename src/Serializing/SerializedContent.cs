/*
 * Serialises a package's data on demand. Each AsString or AsBytes call serialises the current Data
 * again, AsBytes encodes that text as UTF-8, and the content type is named after the serializer's
 * format.
 */
using System.Net.Mime;
using System.Text;
using NewRelic.ServerMonitor.Core.Packaging;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.Serializing
{
	internal class SerializedContent : IContent, IMatryoshka
	{
		private readonly IPackage _package;
		private readonly IContentSerializer _serializer;

		public SerializedContent(IPackage package, IContentSerializer serializer)
		{
			_package = package;
			_serializer = serializer;
		}

		public IMatryoshka GetInner() { return _package as IMatryoshka; }

		#region IContent

		public ContentEncoding ContentEncoding { get { return ContentEncoding.Identity; } }

		public Encoding ByteEncoding { get { return Encoding.UTF8; } }

		/// <summary>
		/// The enum name is lowercased, so Json gives "application/json".
		/// </summary>
		public ContentType ContentType { get { return new ContentType("application/" + _serializer.Format.ToString().ToLowerInvariant()); } }

		public Compressing.Compression Compression { get { return Compressing.Compression.None; } }

		public byte[] AsBytes() { return ByteEncoding.GetBytes(AsString()); }

		public string AsString()
		{
			// Data is copied into an array first, so the serializer works on a fixed copy.
			return _serializer.Serialize(_package.Data.ToArray());
		}

		#endregion
	}
}
