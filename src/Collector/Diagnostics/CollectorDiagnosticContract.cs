using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.Collector.Diagnostics
{
    /// <summary>
    /// Code Contracts carrier for ICollectorDiagnostic; the default returns only let it compile.
    /// </summary>
    [ContractClassFor(typeof(ICollectorDiagnostic))]
    abstract class CollectorDiagnosticContract : ICollectorDiagnostic
    {
        public Task<bool> ValidateLicenseKey(CancellationToken token)
        {
            return default(Task<bool>);
        }

        public Task<bool> PingCollector(string address, CancellationToken token)
        {
            return default(Task<bool>);
        }
    }
}
