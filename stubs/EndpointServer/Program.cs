// Runs the endpoint-server stand-in: ENDPOINTSERVER_PORT (default 4343), ENDPOINTSERVER_INVENTORY
// (default inventory.xml beside the program). Runs until the process is stopped.
using System;
using System.IO;

namespace EndpointServerStandIn
{
    public static class Program
    {
        public static void Main()
        {
            string port = Environment.GetEnvironmentVariable("ENDPOINTSERVER_PORT");
            string inventory = Environment.GetEnvironmentVariable("ENDPOINTSERVER_INVENTORY");
            EndpointServer server = new EndpointServer(
                string.IsNullOrEmpty(port) ? 4343 : int.Parse(port),
                string.IsNullOrEmpty(inventory) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inventory.xml") : inventory);
            server.Start();
            Console.WriteLine("endpoint server stand-in on http://127.0.0.1:{0}/", server.Port);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
