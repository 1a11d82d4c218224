/*
 * Reacts to host directives in a console process: Stop kills the current process at once, other
 * directives such as Restart are ignored, and errors and completion do nothing.
 */
using System;
using System.Diagnostics;


namespace NewRelic.ServerMonitor.Core.Hosting
{
    internal class ConsoleHostController :
        IHostController
    {
        public void OnNext(HostControlDirectives value)
        {
            switch (value)
            {
                case HostControlDirectives.Stop:
                    Process.GetCurrentProcess().Kill();
                    break;
            }
        }

        public void OnError(Exception error)
        {
            System.Diagnostics.Contracts.Contract.Requires(error != null);
        }

        public void OnCompleted()
        {
        }
    }
}
