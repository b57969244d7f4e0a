// Stand-in for the host's SQL Server database: the program, SqlServerStandIn.exe PORT.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn.exe PORT");
                Console.Error.WriteLine("Serves the LOOKUP table at Data Source=127.0.0.1,PORT until Ctrl+C or kill.");
                return 2;
            }

            // Unlike SQL Server, this accepts any login, without encryption, and serves only SQL
            // batches.
            Server server = new Server();
            server.Start(port);
            Console.WriteLine("SQL Server stand-in listening on {0}. Ctrl+C stops it.", server.ConnectionString);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
