// Stands in for the mongod executable: serves MongoServer on localhost until killed.
using System;
using System.Threading;

namespace MongoStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            new MongoServer(port).Start();
            Console.WriteLine("MongoDB stand-in on localhost:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
