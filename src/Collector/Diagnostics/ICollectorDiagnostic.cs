/*
 * Declares the async license-key check and collector ping, whose contract class,
 * CollectorDiagnosticContract, is bound through the ContractClass attribute.
 */
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace NewRelic.ServerMonitor.Core.Collector.Diagnostics
{
    [ContractClass(typeof(CollectorDiagnosticContract))]
    public interface ICollectorDiagnostic
    {
        Task<bool> ValidateLicenseKey(CancellationToken token);
        Task<bool> PingCollector(string address, CancellationToken token);
    }
}
