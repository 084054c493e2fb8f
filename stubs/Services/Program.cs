// Stand-in for the outside HTTP services the plug-in talks to: the bank's fast-payment API, the
// customer display service and the courier notification server, in one program on this machine.
using System;
using System.Threading;

namespace Stubs.Services
{
    public static class Program
    {
        /// <summary>Usage: Stubs.Services.exe PREFIX [BANK_TOKEN] [COURIER_KEY], e.g. http://localhost:9150/</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Stubs.Services.exe http://localhost:9150/ [bank token] [courier key]");
                return 2;
            }
            var server = new ServicesServer(args.Length > 1 ? args[1] : "token", args.Length > 2 ? args[2] : "courier-key");
            server.Start(args[0]);
            Console.WriteLine("Services stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
