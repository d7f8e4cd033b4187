// Stand-in server exe: serves the site, the hub and the download host on loopback (see StandInServer).
// Usage: Server [--port N]   (default 5180; 0 picks a free port)
using System;
using System.Threading;

namespace PipServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5180;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            var server = new StandInServer();
            server.Start(port);
            Console.WriteLine("listening on " + server.Origin);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
