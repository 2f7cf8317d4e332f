// Stand-in for the game's relay server: the command line that starts RelayServer on 127.0.0.1.
//   dotnet run --project stubs/Relay -- --port N --store DIR [--fail 503]
using System;
using System.Globalization;
using System.Threading;

namespace MeltavikRelay
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0, fail = 0;
            string store = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--store") store = args[i + 1];
                else if (args[i] == "--fail") fail = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }
            if (port <= 0 || string.IsNullOrEmpty(store))
            {
                Console.Error.WriteLine("usage: --port N --store DIR [--fail 503]");
                return 2;
            }
            RelayServer relay = new RelayServer(port, store, fail);
            relay.Start();
            Console.WriteLine("relay listening on http://127.0.0.1:" + port + " store=" + store + (fail != 0 ? " fail=" + fail : ""));
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.WaitOne();
            relay.Stop();
            return 0;
        }
    }
}
