// Stands in for the endpoint server that 003's OSCEServerWrapper logs on to and reads its inventory
// from. Serves, under any path prefix, on http://127.0.0.1:<port>/:
//   .../cgiRqINI.exe          [INI_CRITICAL_SECTION] PccNT_Version=<Version>
//   .../cgiChkMasterPwd.exe   POST TxtAccount, TMlogonEncrypted (EncryptDecrypt.NewEncryptStr of the
//                             password for a domain account, of its MD5 hex otherwise); sets cookie
//                             "key" to a new session on success, to "" on failure
//   .../cgiGetDomain.exe      the top-level domains, "guid<TAB>name" lines       (session cookie)
//   .../cgiGetClient.exe?domain=g  the sub-domains (container rows, field 21 = 2) and clients of g,
//                             73 tab-separated fields per line                  (session cookie)
// Accounts, domains and clients come from an inventory file (inventory.xml beside the program).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace EndpointServerStandIn
{
    public class EndpointServer
    {
        public const int CLIENT_FIELD_COUNT = 73;

        private readonly HttpListener m_listener = new HttpListener();
        private readonly XmlDocument m_inventory = new XmlDocument();
        private readonly HashSet<string> m_sessions = new HashSet<string>();
        private Thread m_thread;

        public EndpointServer(int port, string inventoryFile)
        {
            Port = port;
            m_inventory.Load(inventoryFile);
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public int Port { get; private set; }

        public void Start()
        {
            m_listener.Start();
            m_thread = new Thread(Serve) { IsBackground = true };
            m_thread.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // One request per connection: the caller reads each answer to its end without closing it.
            context.Response.KeepAlive = false;
            string page = request.Url.AbsolutePath.Substring(request.Url.AbsolutePath.LastIndexOf('/') + 1).ToLowerInvariant();

            if (page == "cgirqini.exe")
            {
                Write(context, "[INI_CRITICAL_SECTION]\r\nPccNT_Version=" + Root.GetAttribute("Version") + "\r\n");
            }
            else if (page == "cgichkmasterpwd.exe" && request.HttpMethod == "POST")
            {
                string body;
                using (StreamReader reader = new StreamReader(request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                var form = HttpUtility.ParseQueryString(body);
                string session = CheckLogon(form["TxtAccount"], form["TMlogonEncrypted"]) ? Guid.NewGuid().ToString("N") : string.Empty;
                if (session != string.Empty)
                {
                    lock (m_sessions) m_sessions.Add(session);
                }
                context.Response.AppendCookie(new Cookie("key", session, "/"));
                Write(context, session != string.Empty ? "OK" : "Invalid account or password");
            }
            else if (page == "cgigetdomain.exe" || page == "cgigetclient.exe")
            {
                Cookie key = request.Cookies["key"];
                bool valid;
                lock (m_sessions) valid = key != null && m_sessions.Contains(key.Value);
                if (!valid)
                {
                    context.Response.StatusCode = 403;
                    return;
                }
                Write(context, page == "cgigetdomain.exe" ? Domains() : Clients(request.QueryString["domain"]));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private XmlElement Root
        {
            get { return m_inventory.DocumentElement; }
        }

        private bool CheckLogon(string account, string encrypted)
        {
            foreach (XmlElement a in Root.SelectNodes("Account"))
            {
                if (!string.Equals(a.GetAttribute("Name"), account, StringComparison.OrdinalIgnoreCase))
                    continue;
                string password = a.GetAttribute("Password");
                // A domain account (DOMAIN\user) sends its password, a local one the MD5 hex of it.
                string expected = account.IndexOf('\\') > 1 ? password : Md5Hex(password);
                try
                {
                    return new EncryptDecrypt().NewDecryptStr(encrypted) == expected;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        private static string Md5Hex(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.ASCII.GetBytes(text)))
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        private string Domains()
        {
            StringBuilder output = new StringBuilder();
            foreach (XmlElement domain in Root.SelectNodes("Domain"))
                output.Append(domain.GetAttribute("Guid")).Append('\t').Append(domain.GetAttribute("Name")).Append("\r\n");
            return output.ToString();
        }

        private string Clients(string domainGuid)
        {
            StringBuilder output = new StringBuilder();
            XmlElement domain = null;
            foreach (XmlElement d in Root.SelectNodes("//Domain"))
            {
                if (d.GetAttribute("Guid") == domainGuid) domain = d;
            }
            if (domain == null) return string.Empty;

            foreach (XmlElement child in domain.ChildNodes.OfType<XmlElement>())
            {
                string[] fields = new string[CLIENT_FIELD_COUNT];
                for (int i = 0; i < fields.Length; i++) fields[i] = string.Empty;
                fields[0] = child.GetAttribute("Guid");
                fields[1] = child.GetAttribute("Name");
                if (child.Name == "Domain")
                {
                    fields[21] = "2";
                }
                else
                {
                    fields[9] = child.GetAttribute("IP");
                    fields[11] = child.GetAttribute("Pattern");
                    fields[12] = child.GetAttribute("Engine");
                    fields[13] = child.GetAttribute("Program");
                    fields[19] = child.GetAttribute("Flags");
                    fields[21] = "1";
                    fields[36] = child.GetAttribute("PatternTime");
                    fields[60] = child.GetAttribute("CloudPattern");
                    fields[61] = child.GetAttribute("ScanType");
                    fields[72] = child.GetAttribute("ADGuid");
                }
                output.Append(string.Join("\t", fields)).Append("\r\n");
            }
            return output.ToString();
        }

        private static void Write(HttpListenerContext context, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            context.Response.ContentType = "text/plain";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
