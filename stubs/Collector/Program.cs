// Part of the stand-in collector: starts it on a loopback port for one license key,
// e.g. `mono StandInCollector.exe 8081 my-license-key`, until the process is stopped.
using System;
using System.Threading;

namespace StandInCollector
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: StandInCollector.exe <port> <license key>");
                return 2;
            }

            using (var collector = new Collector(int.Parse(args[0]), args[1], Console.Out))
            {
                collector.Start();
                Console.WriteLine("Stand-in collector listening on {0}", collector.Address);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
