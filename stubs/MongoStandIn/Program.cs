// Stand-in for a MongoDB server, which cannot be had here: a small in-memory server that answers
// the commands GeoAddressStore sends through MongoDB.Driver. Not a MongoDB.
using System;
using System.Threading;

namespace MongoStandIn
{
    /// <summary>
    /// Starts the stand-in on 127.0.0.1 at the port given as the argument (default 27017) and
    /// logs each command to the console until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            using (StandInServer server = new StandInServer(port, Console.Out))
            {
                server.Start();
                Console.WriteLine("MongoDB stand-in listening on 127.0.0.1:{0}", port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
