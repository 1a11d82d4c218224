using System;
using System.Net;
using System.Net.Mime;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.Collector
{
    /// <summary>
    /// Disposable upload abstraction whose proxy, headers, content type, content encoding and user
    /// agent are settable properties; UploadDataAsync sends a byte array to a URI and yields a byte
    /// array, and CancelAsync cancels pending work.
    /// </summary>
    public interface IWebClient : IDisposable
    {
        IWebProxy Proxy { get; set; }
        WebHeaderCollection Headers { get; set; }
        ContentType ContentType { get; set; }
        ContentEncoding ContentEncoding { get; set; }
        string UserAgent { get; set; }

        Task<byte[]> UploadDataAsync(Uri address, byte[] data);
        void CancelAsync();
    }
}
