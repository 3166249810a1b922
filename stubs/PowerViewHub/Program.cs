// Stand-in for the PowerView hub (a device), used by the tests and the example: runs one hub on a
// loopback port and hands each line typed on standard input to it, as a wall remote would.
using System;
using System.Threading;

namespace PowerViewHubStandIn
{
    /// <summary>dotnet run --project stubs/PowerViewHub -- --gen 1|2|3 [--port N] [--data file.json] [--secondary] [--mdns 127.255.255.255:5354]</summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int generation = 2, port = 0;
            string data = null, mdns = null;
            bool secondary = false;
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--gen": generation = int.Parse(args[++i]); break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--data": data = args[++i]; break;
                    case "--secondary": secondary = true; break;
                    case "--mdns": mdns = args[++i]; break;
                    default:
                        Console.Error.WriteLine("usage: PowerViewHub --gen 1|2|3 [--port N] [--data file.json] [--secondary] [--mdns 127.255.255.255:PORT]");
                        return 2;
                }
            using (var hub = new HubServer(generation, data, secondary, mdns, port))
            {
                hub.Start();
                Console.WriteLine($"PowerView Gen {generation} stand-in at {hub.Address}");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "quit") return 0;
                    if (line.Trim() != string.Empty) Console.WriteLine(hub.Execute(line));
                }
                // Standard input closed: keep serving until killed.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
