// Stands in for the mongod executable: serves MongoServer on localhost until killed.
using System;
using System.Threading;

namespace MongoStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = int.Parse(args[0]);
            new MongoServer(port).Start();
            Console.WriteLine("MongoDB stand-in on localhost:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
