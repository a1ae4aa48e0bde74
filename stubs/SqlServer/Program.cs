// Stand-in for SQL Server: see TdsServer.cs. Starts the server as a program.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// SqlServer.exe port dataFolder [serverName]: serves until the process is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe <port> <data folder> [server name]");
                return 2;
            }
            string serverName = args.Length > 2 ? args[2] : Environment.MachineName + @"\SQLPHYSICS";
            var server = new TdsServer(int.Parse(args[0]), args[1], serverName);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port + ", data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
