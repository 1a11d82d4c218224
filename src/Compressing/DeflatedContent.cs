/*
 * Wraps another content and deflates its bytes into a zlib-framed body: a two-byte header, the raw
 * deflate stream, then an Adler-32 checksum of the uncompressed bytes. The text form and the byte
 * encoding still come from the wrapped content, uncompressed.
 */
using System;
using System.Net.Mime;
using System.IO.Compression;
using System.IO;
using System.Text;

namespace NewRelic.ServerMonitor.Core.Compressing
{
	internal class DeflatedContent
		: IContent, IMatryoshka
	{
		private readonly IContent _uncompressedContent;

		public DeflatedContent(IContent uncompressedContent) { _uncompressedContent = uncompressedContent; }

		public IMatryoshka GetInner() { return _uncompressedContent as IMatryoshka; }

		#region IContent

		public ContentEncoding ContentEncoding { get { return ContentEncoding.Deflate; } }

		public ContentType ContentType { get { return new ContentType("application/octet-stream"); } }

		public Encoding ByteEncoding { get { return _uncompressedContent.ByteEncoding; } }

		public Compression Compression { get { return Compression.Deflate; } }

		public byte[] AsBytes()
		{
			// zlib stream (RFC 1950) around raw deflate data (RFC 1951); the checksum is big-endian
			var bytes = _uncompressedContent.AsBytes();
			using (var stream = new MemoryStream(bytes.Length))
			{
				// write header
				stream.WriteByte(0x58);	// CMF
				stream.WriteByte(0x85); // FLG
				
				// compress data
				using (var compressor = new DeflateStream(stream, CompressionMode.Compress, true))
				{
					// leaveOpen is true, so disposing the compressor leaves the memory stream open
					// to take the checksum; closing the compressor writes its last compressed data
					// first.
					compressor.Write(bytes, 0, bytes.Length);
					compressor.Flush();
					compressor.Close();
				}

				// write checksum
				stream.Write(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(Adler32(bytes))), 0, 4);

				return stream.ToArray();
			}
		}

		public string AsString() { return _uncompressedContent.AsString(); }

		#endregion

		private int Adler32(byte[] bytes)
		{
			uint s1 = 1;
			uint s2 = 0;
			foreach (var b in bytes)
			{
				// Both sums stay below 65521, the Adler-32 modulus; for the single byte 97, s1 =
				// 98 and s2 = 98, so the result is 0x00620062.
				s1 = (s1 + b) % 65521;
				s2 = (s2 + s1) % 65521;
			}

			return unchecked((int)(s2 << 16)) + unchecked((int)s1);
		}
	}
}
