using System.Net.Mime;
using System.Text;

namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// Content that carries its content type, content encoding and character encoding, and can be
    /// read as bytes or as text.
    /// </summary>
    public interface IContent
    {
        ContentEncoding ContentEncoding { get; }
        ContentType ContentType { get; }
        Encoding ByteEncoding { get; }

        byte[] AsBytes();
        string AsString();
    }
}
