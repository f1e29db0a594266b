// Stand-in for SQL Server, for local runs and tests: not SQL Server. It speaks TDS to
// System.Data.SqlClient on 127.0.0.1 and hands the SQL to SQLite, one database file per Initial
// Catalog, made on first use from the T-SQL scripts in db/ (see SqliteBackend).
using System;
using System.IO;

namespace SqlServerStandIn
{
    public static class Program
    {
        // Usage: SqlServerStandIn.exe [--port 1433] [--data data] [--schema db]
        public static void Main(string[] args)
        {
            int port = 1433;
            string data = "data", schema = "db";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--schema") schema = args[i + 1];
            }
            TdsServer server = new TdsServer(port, new SqliteBackend(Path.GetFullPath(data), Path.GetFullPath(schema)));
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", databases in " + Path.GetFullPath(data));
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
