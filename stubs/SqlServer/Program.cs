// Stand-in for SQL Server, for running DatabaseLib's SQL Server jobs where no SQL Server can be had.
// Usage: dotnet run --project stubs/SqlServer -- <port> <folder>
using System;
using System.Threading;

namespace SqlServerStub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServerStub <port> <folder>");
                Environment.Exit(2);
            }
            TdsServer server = TdsServer.Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port + ", databases in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
