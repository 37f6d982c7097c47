// Stand-in for the product's web API: a console host for StandInApiServer, listening on
// 127.0.0.1 at the port given on the command line. Not the real service.
using System;
using System.Threading;

namespace ApiServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("Usage: mono ApiServer.exe <port>");
                return 2;
            }

            var server = new StandInApiServer();
            server.Start(port);
            Console.WriteLine("API stand-in listening on " + server.RootUrl);
            Console.WriteLine("  REST root (RestServiceRootUrl): " + server.RootUrl + "api");
            Console.WriteLine("  Latest version file:            " + server.RootUrl + "software/latest.txt");
            Console.WriteLine("  Latest package:                 " + server.RootUrl + "software/Setup.exe");
            Console.WriteLine("Press Ctrl+C to stop.");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
