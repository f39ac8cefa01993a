using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.LogTagging
{
    /// <summary>
    /// Runs stubs/LookupStandIns (whois and DNS) for the tagging tests and points the settings the
    /// code reads (./whoisServer.txt, ./dnsServer.txt in the working folder) at it. Ports from
    /// STANDIN006_PORT_BASE (default 25660 for tests).
    /// </summary>
    public sealed class LookupStandIns : IDisposable
    {
        private readonly Process process;
        private readonly string dataFile = Path.Combine(Path.GetTempPath(), "lookups-" + Guid.NewGuid().ToString("N") + ".json");

        public LookupStandIns()
        {
            // Three ports from the base: whois, whois registrar, then DNS. With 25660 that is
            // 25660, 25661 and 25662.
            int port = int.Parse(Environment.GetEnvironmentVariable("STANDIN006_TEST_PORT_BASE") ?? "25660");
            File.WriteAllText(dataFile, JObject.Parse(@"{
  'whois': {'www.example.com': {'Registrar': 'Example Registrar, Inc.', 'Creation Date': '1995-08-14T04:00:00Z',
                                'Registrant Organization': 'Example Org'}},
  'ptr': {'198.51.100.7': ['web7.example.net.'], '203.0.113.25': ['mx25.example.net', 'mail.example.net']},
  'ers': {'203.0.113.25': '127.0.0.2', '203.0.113.66': '127.1.0.2'}}").ToString());
            ProcessStartInfo start = new ProcessStartInfo("python3", string.Format(
                "\"{0}\" --data \"{1}\" --whois-port {2} --whois-registrar-port {3} --dns-port {4}",
                Path.Combine(TestDb.RepoRoot, "stubs", "LookupStandIns", "lookup_standins.py"), dataFile, port, port + 1, port + 2));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // Waits for the "ready" line before writing the settings, so no test reads a port with
            // nothing listening. If the script exits first, ReadLine gives null and this throws.
            if (process.StandardOutput.ReadLine() != "ready")
                throw new InvalidOperationException("lookup stand-ins did not start");
            // These are relative paths, so they land in the current working folder. The registrar
            // port is passed only to the script and never written here.
            File.WriteAllText("whoisServer.txt", "127.0.0.1:" + port);
            File.WriteAllText("dnsServer.txt", "127.0.0.1:" + (port + 2));
        }

        public void Dispose()
        {
            File.Delete("whoisServer.txt");
            File.Delete("dnsServer.txt");
            File.Delete(dataFile);
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }

    [CollectionDefinition("LogTagging")]
    public class LogTaggingCollection : ICollectionFixture<LookupStandIns>
    {
    }
}
