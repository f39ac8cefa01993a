// Starts one of the console stand-ins: "cgidelegate <port>" or "cmdprocessor <port>".
// The database is reached like the programs do, through the SQL Server stand-in; its connection
// string comes from CM_CONNECTION_STRING, else from SQLSTANDIN_PORT / SQLSTANDIN_PASSWORD.
using System;

namespace CmStandIns
{
    internal static class Program
    {
        internal static string ConnectionString
        {
            get
            {
                string cs = Environment.GetEnvironmentVariable("CM_CONNECTION_STRING");
                if (!string.IsNullOrEmpty(cs))
                    return cs;
                return string.Format("Server=127.0.0.1,{0};Database=db_ControlManager;User ID=sa;Password={1}",
                    Environment.GetEnvironmentVariable("SQLSTANDIN_PORT") ?? "14330",
                    Environment.GetEnvironmentVariable("SQLSTANDIN_PASSWORD") ?? "CmSa_2026");
            }
        }

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CmStandIns.exe cgidelegate|cmdprocessor <port>");
                return 2;
            }
            int port = int.Parse(args[1]);
            switch (args[0])
            {
                case "cgidelegate":
                    new CgiDelegate(port, ConnectionString).Run();
                    return 0;
                case "cmdprocessor":
                    new CmdProcessor(port, ConnectionString).Run();
                    return 0;
                default:
                    Console.Error.WriteLine("unknown stand-in " + args[0]);
                    return 2;
            }
        }
    }
}
