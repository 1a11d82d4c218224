/*
 * Adapts WebClient to IWebClient. Proxy and headers are passed straight through explicit interface
 * members, and uploads map onto the task-based UploadDataTaskAsync. Content type, encoding and
 * user agent are read and written as raw request headers instead of through the base class members
 * they hide.
 */
using System;
using System.Net;
using System.Net.Mime;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.Collector
{
    internal class CollectorWebClient : WebClient, IWebClient
    {
        IWebProxy IWebClient.Proxy { get { return Proxy; } set { Proxy = value; } }

        WebHeaderCollection IWebClient.Headers { get { return Headers; } set { Headers = value; } }

        public new ContentType ContentType
        {
            get { return new ContentType(Headers[HttpRequestHeader.ContentType]); }
            set { Headers.Add(HttpRequestHeader.ContentType, value.ToString()); }
        }

        public new ContentEncoding ContentEncoding
        {
            // Enum.Parse needs the header value to match a ContentEncoding member name exactly, so
            // an absent or unrecognised header makes this getter throw.
            get { return (ContentEncoding)Enum.Parse(typeof(ContentEncoding), Headers[HttpRequestHeader.ContentEncoding]); }
            set { Headers.Add(HttpRequestHeader.ContentEncoding, value.ToString()); }
        }

        public new string UserAgent
        {
            get { return Headers[HttpRequestHeader.UserAgent]; }
            set { Headers.Add(HttpRequestHeader.UserAgent, value); }
        }

        Task<byte[]> IWebClient.UploadDataAsync(Uri address, byte[] data)
        {
            return this.UploadDataTaskAsync(address, data);
        }

        void IWebClient.CancelAsync()
        {
            try
            {
                CancelAsync();
            }
            catch (WebException)
            {
                // Hide WebException raised by further connection attempt
            }
        }
    }
}
