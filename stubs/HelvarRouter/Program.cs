// Starts the Helvar router stand-in: dotnet run --project stubs/HelvarRouter -- [PORT] [FILE]
// PORT defaults to 50000 and FILE to router.txt beside the program. Lines typed on standard input
// go to Router.typed.
using System;
using System.IO;

namespace HelvarRouter
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 50000;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, @"router.txt");
            using (Router router = new Router(file))
            {
                router.onReceived = message => Console.WriteLine(@"received " + message);
                router.Start(port);
                Console.WriteLine(@"Helvar router stand-in on 127.0.0.1:" + port);
                string line;
                while ((line = Console.ReadLine()) != null)
                    router.typed(line);
            }
        }
    }
}
