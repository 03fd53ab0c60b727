// Stands in for the sample REST service's host process: mono SampleApi.exe <port>
using System;
using System.Threading;

namespace SampleApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new ApiServer(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Sample API on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
