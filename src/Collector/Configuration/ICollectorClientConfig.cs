using System;
using System.Net;
using log4net;
using Newtonsoft.Json;
using NewRelic.ServerMonitor.Core.Configuration;

namespace NewRelic.ServerMonitor.Core.Collector.Configuration
{
    /// <summary>
    /// Extends the general configuration with collector operations: reading the current collector
    /// address, building an endpoint URI from a method and an optional session, getting a proxy,
    /// and redirecting the address.
    /// </summary>
    public interface ICollectorClientConfig : IConfiguration
    {
        string GetCollectorAddress();
        Uri GetHostEndpoint(string method, string session = null);
        IWebProxy GetWebProxy();

        void RedirectCollectorAddress(string redirectAddress);

        string ToString();
    }
}
