// Stands in for SQL Server: a TDS endpoint on 127.0.0.1 (port SQLSTANDIN_PORT, default 14330) that
// hands every statement and procedure call on to MariaDB (MARIADB_HOST/MARIADB_PORT, default
// 127.0.0.1:13306). Started by scripts/start-db.sh; see db/README.md.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class Settings
    {
        public int Port = Env("SQLSTANDIN_PORT", 14330);
        public string MariaDbHost = Environment.GetEnvironmentVariable("MARIADB_HOST") ?? "127.0.0.1";
        public int MariaDbPort = Env("MARIADB_PORT", 13306);
        public string DefaultDatabase = Environment.GetEnvironmentVariable("SQLSTANDIN_DATABASE") ?? "db_ControlManager";

        static int Env(string name, int fallback)
        {
            int v;
            return int.TryParse(Environment.GetEnvironmentVariable(name), out v) ? v : fallback;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Settings settings = new Settings();
            // Loopback only, unlike SQL Server, which can also accept remote connections.
            TcpListener listener = new TcpListener(IPAddress.Loopback, settings.Port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}, MariaDB at {1}:{2}", settings.Port, settings.MariaDbHost, settings.MariaDbPort);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread t = new Thread(() => new TdsSession(client, settings).Run());
                t.IsBackground = true;
                t.Start();
            }
        }
    }
}
