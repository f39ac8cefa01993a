using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;

namespace AlmeZo.MileTia.Whois.NET
{
    public delegate void WhoIsResultEventHandler(object sender, WhoIsResultEventArgs e);

    /// <summary>
    /// Result of one asynchronous query: the caller's context, whether any whois server answered,
    /// and the parsed response.
    /// </summary>
    public class WhoIsResultEventArgs : EventArgs
    {
        public object Context { get; set; }
        public bool Success { get; set; }
        public WhoisResponse WhoIsResp { get; set; }
    }

    /// <summary>
    /// Fields parsed from the whois text of the most specific server that answered (the last one
    /// in the referral chain).
    /// </summary>
    public class WhoisResponse
    {
        public string Registrar { get; set; }
        public string OrganizationName { get; set; }
        /// <summary>
        /// Stays default(DateTime) when no date could be parsed.
        /// </summary>
        public DateTime CreationTime { get; set; }
        public string Country { get; set; }
    }

    /// <summary>
    /// Whois client over TCP (RFC 3912). It asks the first server, then follows the referrals it
    /// finds ("refer:", "whois:", "Registrar WHOIS Server:", "ReferralServer:") to the server that
    /// holds the record. The first server is read from ./whoisServer.txt ("host" or "host:port"),
    /// default whois.iana.org:43.
    /// </summary>
    public class WhoisClient
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(WhoisClient));
        private const string SettingFile = "./whoisServer.txt";
        private const string DefaultServer = "whois.iana.org";
        private const int DefaultPort = 43;
        /// <summary>
        /// The loop runs while fewer than MaxReferrals + 1 servers have been asked, so at most 6
        /// servers are asked: the first one plus 5 referrals.
        /// </summary>
        private const int MaxReferrals = 5;

        public event WhoIsResultEventHandler WhoIsResult;
        /// <summary>
        /// The same limit applies to the connect and to each single send or read, not to the whole
        /// answer.
        /// </summary>
        public int TimeoutInMiliSeconds { get; set; }

        public WhoisClient()
        {
            TimeoutInMiliSeconds = 10000;
        }

        /// <summary>
        /// Starts the query on the thread pool; WhoIsResult is raised once with the outcome.
        /// </summary>
        public void QueryAsync(string query, object context)
        {
            // The handler runs on a pool thread, outside the try, so an exception it throws is not
            // caught here.
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                WhoIsResultEventArgs e = new WhoIsResultEventArgs();
                e.Context = context;
                try
                {
                    e.WhoIsResp = Query(query);
                    e.Success = true;
                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("{0}: query({1}) failed: {2}", MethodBase.GetCurrentMethod().Name, query, ex.Message);
                    // On failure WhoIsResp stays null.
                    e.Success = false;
                }
                // Copied to a local first, so an unsubscribe after the null check cannot leave a
                // null to call.
                WhoIsResultEventHandler handler = WhoIsResult;
                if (handler != null)
                    handler(this, e);
            });
        }

        /// <summary>
        /// Asks the first server and every referred server in turn; the last answer is parsed.
        /// </summary>
        public WhoisResponse Query(string query)
        {
            string server = ReadFirstServer();
            WhoisResponse response = new WhoisResponse();
            List<string> asked = new List<string>();
            // Stops when there is no referral, or when a server is already asked (compared in
            // lower case, so referral cycles end), or when the limit is reached.
            while (server != null && !asked.Contains(server.ToLowerInvariant()) && asked.Count <= MaxReferrals)
            {
                asked.Add(server.ToLowerInvariant());
                string text;
                try
                {
                    text = Ask(server, query);
                }
                catch (Exception ex)
                {
                    // A referred server that cannot be reached leaves the answers already had.
                    if (asked.Count == 1)
                        throw;
                    m_log.WarnFormat("{0}: referral {1} failed: {2}", MethodBase.GetCurrentMethod().Name, server, ex.Message);
                    break;
                }
                // Each answer replaces the response, so fields are never merged across servers.
                response = new WhoisResponse();
                Parse(text, response);
                server = FindReferral(text);
            }
            return response;
        }

        private string Ask(string server, string query)
        {
            string host = server;
            int port = DefaultPort;
            int colon = server.LastIndexOf(':');
            // A server is split into host and port only at a single colon, so an address with
            // several colons is used whole as the host on port 43. "host:" makes int.Parse throw.
            if (colon > 0 && server.IndexOf(':') == colon)
            {
                host = server.Substring(0, colon);
                port = int.Parse(server.Substring(colon + 1));
            }
            m_log.DebugFormat("whois {0} at {1}:{2}", query, host, port);
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult ar = client.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(TimeoutInMiliSeconds))
                    throw new TimeoutException(string.Format("connect to {0} timed out", server));
                client.EndConnect(ar);
                client.ReceiveTimeout = TimeoutInMiliSeconds;
                client.SendTimeout = TimeoutInMiliSeconds;
                NetworkStream stream = client.GetStream();
                // Encoding.ASCII turns non-ASCII characters into '?'. The answer is decoded as
                // UTF-8.
                byte[] request = Encoding.ASCII.GetBytes(query + "\r\n");
                stream.Write(request, 0, request.Length);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // Reads until the server closes the connection, which a whois server does
                    // after it answers.
                    return reader.ReadToEnd();
                }
            }
        }

        private static string ReadFirstServer()
        {
            try
            {
                // The first non-blank line is used, trimmed. A missing or unreadable file falls
                // back to the default server.
                if (File.Exists(SettingFile))
                {
                    foreach (string line in File.ReadAllLines(SettingFile))
                    {
                        if (line.Trim() != string.Empty)
                            return line.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.WarnFormat("Failed to read {0}: {1}", SettingFile, ex.Message);
            }
            return DefaultServer;
        }

        private static IEnumerable<KeyValuePair<string, string>> Fields(string text)
        {
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                // Comment lines and ">>>" lines are skipped.
                if (line.StartsWith("%") || line.StartsWith("#") || line.StartsWith(">>>"))
                    continue;
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                // Splits at the first colon only, so values with colons stay whole: "Creation
                // Date: 1995-08-14T04:00:00Z" gives key "creation date" and value
                // "1995-08-14T04:00:00Z".
                string value = line.Substring(colon + 1).Trim();
                if (value == string.Empty)
                    continue;
                yield return new KeyValuePair<string, string>(line.Substring(0, colon).Trim().ToLowerInvariant(), value);
            }
        }

        internal static string FindReferral(string text)
        {
            foreach (KeyValuePair<string, string> kv in Fields(text))
            {
                // The first referral key found wins.
                if (kv.Key == "refer" || kv.Key == "whois" || kv.Key == "registrar whois server" || kv.Key == "referralserver")
                {
                    string server = kv.Value;
                    int scheme = server.IndexOf("://");
                    if (scheme >= 0)
                        server = server.Substring(scheme + 3);
                    return server.TrimEnd('/');
                }
            }
            return null;
        }

        internal static void Parse(string text, WhoisResponse response)
        {
            string registrar = null, org = null, country = null;
            DateTime created = default(DateTime);
            foreach (KeyValuePair<string, string> kv in Fields(text))
            {
                switch (kv.Key)
                {
                    case "registrar":
                    case "sponsoring registrar":
                        // For each field the first line found wins. The same holds for the
                        // organization, country and date below.
                        if (registrar == null) registrar = kv.Value;
                        break;
                    case "registrant organization":
                    case "registrant":
                    case "orgname":
                    case "org-name":
                    case "organisation":
                    case "organization":
                        if (org == null) org = kv.Value;
                        break;
                    case "registrant country":
                    case "country":
                        if (country == null) country = kv.Value;
                        break;
                    case "creation date":
                    case "created":
                    case "created on":
                    case "registration time":
                    case "regdate":
                        DateTime date;
                        // A date without a zone is taken as UTC. An unparseable date is skipped,
                        // so a later line with a date key can still fill it.
                        if (created == default(DateTime) && DateTime.TryParse(kv.Value, CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                            created = date;
                        break;
                }
            }
            // Fields not found leave the response's values as they were.
            if (registrar != null) response.Registrar = registrar;
            if (org != null) response.OrganizationName = org;
            if (country != null) response.Country = country;
            if (created != default(DateTime)) response.CreationTime = created;
        }
    }
}
