// Stand-in for the Magento shop: the program, MagentoStandIn.exe PORT [SEED.xml] [USER] [APIKEY].
using System;
using System.IO;
using System.Threading;

namespace MagentoStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: MagentoStandIn.exe PORT [SEED.xml] [USER] [APIKEY]");
                Console.Error.WriteLine("Serves Magento's XML-RPC API at http://127.0.0.1:PORT/ until Enter, Ctrl+C or kill.");
                return 2;
            }

            Server server = new Server(null, null);
            if (args.Length > 1)
            {
                string seedPath = args[1];
                if (!File.Exists(seedPath))
                {
                    // A bare name also finds the seed copied beside the program.
                    seedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[1]);
                }
                server = Server.FromSeed(seedPath);
            }
            if (args.Length > 2)
            {
                server.User = args[2];
            }
            if (args.Length > 3)
            {
                server.ApiKey = args[3];
            }
            if (string.IsNullOrEmpty(server.User))
            {
                Console.Error.WriteLine("No user given: name it in the seed (<Seed user=\"..\" key=\"..\">) or as argument 3.");
                return 2;
            }

            server.Start(port);
            Console.WriteLine("Magento stand-in listening on {0} (user '{1}'). Enter or Ctrl+C stops it.", server.Url, server.User);

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            Thread input = new Thread(() =>
            {
                // With no console input (started in the background) ReadLine answers null at
                // once; the server then runs until killed.
                if (Console.ReadLine() != null)
                {
                    stop.Set();
                }
            });
            input.IsBackground = true;
            input.Start();

            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
