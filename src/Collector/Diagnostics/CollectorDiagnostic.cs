using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

using NewRelic.ServerMonitor.Core.ProtocolErrors;
using NewRelic.ServerMonitor.Core.Serializing;

namespace NewRelic.ServerMonitor.Core.Collector.Diagnostics
{
    /// <summary>
    /// Provides methods for the collector diagnostic feature.
    /// </summary>
    public class CollectorDiagnostic : ICollectorDiagnostic
    {
        /// <summary>
        /// Validates the license key by a number of methods.
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        /// <exception cref="System.ApplicationException">Non-recoverable protocol error.</exception>
        public async Task<bool> ValidateLicenseKey(CancellationToken token)
        {
            // Get a collector client for our purposes.
            var client = CollectorClientPool.GetSingleton().Instance;

            // Is there already a session established with the License Key?
            if (client.HasSession)
            {
                // Yes - a session is established. Do nothing further.
                return true;
            }

            // No - there is no session. Establish it and get the results.
            var responseContent = await client.EstablishSessionAsync(token);

            // Did we get a response from establishing a connection?
            if (responseContent != null)
            {
                // If so - process it.
                var response = new DeserializedResponse(responseContent, new JsonContentDeserializer());
                // A payload that is not an error leaves protocolError null, and that counts as a
                // successful handshake.
                var protocolError = response.AsObject() as IProtocolError;
                // Did we get some sort of complaint?
                if (protocolError != null)
                {
                    // Is it anything other than stale license key? If so, we're unhappy about it...
                    if (!protocolError.IsRecoverable())
                    {
                        // Report it forward - there's obviously a problem in the application settings that will affect handshaking generally.
                        throw new ApplicationException(protocolError.Message);
                    }
                }
                // We had a response, so the handshake succeeded. Report that.
                return true;
            }

            // There was no response. Just give up.
            return false;
        }

        /// <summary>
        /// Attempt an ICMP ping of the provided address.
        /// </summary>
        /// <param name="address">Address to which to send the ICMP ping, in alphanumeric (IPv4 or IPv6) or DNS format.</param>
        /// <param name="token">Allows us to break out when cpu is built and cannot return inside the timeout period.</param>
        /// <returns><c>true</c> if the Ping has a success status result; <c>false</c> otherwise.</returns>
        public async Task<bool> PingCollector(string address, CancellationToken token)
        {
            // The registration is disposed before the Ping, so a late cancel never reaches a
            // disposed Ping.
            using (var driver = new Ping())
            using (token.Register(driver.SendAsyncCancel))
            {
                // Uses Ping's default timeout; the token is the only other way to stop the request
                // early.
                var result = await driver.SendTaskAsync(address);

                // Failures throw rather than return false, so callers only ever see true or an
                // exception.
                if (result == null)
                {
                    throw new PingException("Ping returned null");
                }

                // Statuses such as TimedOut also throw, and the message carries the status name.
                if (result.Status != IPStatus.Success)
                {
                    throw new PingException("Ping failed with " + result.Status);
                }

                return true;
            }
        }

        /// <summary>
        /// Attempts to connect to an alternative (non-collector) host, providing an indicator that the host
        /// is externally routable.
        /// </summary>
        /// <param name="token">Use this to close this operation early if network latency is too great.</param>
        /// <param name="testAddress">Optional address to use. Defaults to google.com as of this writing.</param>
        /// <returns>Whether or not a connection could be established.</returns>
        public async Task<bool> TestAltConnection(CancellationToken token, string testAddress = "http://www.google.com")
        {
            // The registration is disposed before the WebClient, so a late cancel never reaches a
            // disposed client.
            using (var driver = new System.Net.WebClient())
            using (token.Register(driver.CancelAsync))
            {
                // HTTP and network failures throw here instead of producing a false result.
                var response = await driver.DownloadStringTaskAsync(testAddress);

                // An empty page still counts as reachable; only a null body gives false.
                return response != null;
            }
        }
    }
}
