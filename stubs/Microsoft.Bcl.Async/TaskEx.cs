// Stand-in for the Microsoft.Bcl.Async package (not served here): only the members the monitor
// calls, handing on to the framework's own Task methods.
using System.Net.NetworkInformation;

namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Task.Run(function);
        }

        public static Task<TResult> FromResult<TResult>(TResult result)
        {
            return Task.FromResult(result);
        }
    }
}

namespace System.Net.NetworkInformation
{
    using System.Threading.Tasks;

    public static class PingExtensions
    {
        public static Task<PingReply> SendTaskAsync(this Ping ping, string hostNameOrAddress)
        {
            return ping.SendPingAsync(hostNameOrAddress);
        }
    }
}
