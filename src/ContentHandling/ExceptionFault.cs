/*
 * Wraps an exception as a fault, exposing its type name, message and full text, and classifies
 * whether the failure is recoverable.
 */
using System;
using System.Diagnostics.Contracts;
using System.Net;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    internal class ExceptionFault : IFault
    {
        public ExceptionFault(Exception exception)
        {
            // Stores the innermost exception, so Name, Message and the recoverability check all
            // see the root cause rather than a wrapper.
            Exception = exception.GetBaseException();
        }

        public string Name { get { return Exception.GetType().Name; } }

        public string Message { get { return Exception.Message; } }

        public string Details { get { return Exception.ToString(); } }

        public Exception Exception { get; private set; }

        public bool IsRecoverable()
        {
            // Only an HTTP protocol error with status 413 (request entity too large) or 415
            // (unsupported media type) is unrecoverable; every other case, including other web
            // failures or a missing response, returns true.
            if (Exception is WebException)
            {
                var webException = Exception as WebException;

                if (webException.Status == WebExceptionStatus.ProtocolError)
                {
                    var errorHttpWebResponse = (HttpWebResponse) webException.Response;

                    if (errorHttpWebResponse != null)
                        switch (errorHttpWebResponse.StatusCode)
                        {
                            case HttpStatusCode.RequestEntityTooLarge:
                            case HttpStatusCode.UnsupportedMediaType:
                                return false;
                        }
                }
            }

            return true;
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);

            return string.Format("Fault: {0}", Exception.Message);
        }
    }
}
