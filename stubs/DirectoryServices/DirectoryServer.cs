// Stands in for what ADSI does beneath System.DirectoryServices on Windows: the domain controller
// locator and the LDAP session, here through Mono's Novell.Directory.Ldap. Every host named in a
// path reaches this machine's directory server, environment DIRECTORY_SERVER (host:port), else
// 127.0.0.1:DIRECTORY_PORT (3899). A server address (an IP, localhost, host:port or that server's
// host) is the server itself; any other name is a domain, DNS or NetBIOS, found in the forest's
// partitions (crossRef dnsRoot or nETBIOSName -> nCName) as the locator finds it; an unknown domain
// fails with ERROR_NO_SUCH_DOMAIN. A user is a DN, DOMAIN\sam, sam@domain or sam, turned into a DN
// by its sAMAccountName before the bind.
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.DirectoryServices
{
    /// <summary>An ADsPath: scheme://host/DN, or scheme://DN without a server.</summary>
    internal class AdsPath
    {
        public string Scheme = "LDAP";
        public string Host;
        public string DN = "";

        public bool IsGC { get { return string.Equals(Scheme, "GC", StringComparison.OrdinalIgnoreCase); } }
        public bool IsRootDse { get { return string.Equals(DN, "rootDSE", StringComparison.OrdinalIgnoreCase); } }

        public static AdsPath Parse(string path)
        {
            AdsPath p = new AdsPath();
            string rest = path ?? "";
            int scheme = rest.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                p.Scheme = rest.Substring(0, scheme);
                rest = rest.Substring(scheme + 3);
            }
            int slash = rest.IndexOf('/');
            string first = slash < 0 ? rest : rest.Substring(0, slash);
            if (first.Contains("="))
                p.DN = rest;
            else
            {
                p.Host = first.Length == 0 ? null : first;
                p.DN = slash < 0 ? "" : rest.Substring(slash + 1);
            }
            p.DN = p.DN.Replace("\\/", "/");
            return p;
        }

        public string ToPath(string dn)
        {
            string escaped = dn.Replace("/", "\\/");
            return Scheme + "://" + (Host == null ? escaped : Host + (dn.Length > 0 ? "/" + escaped : ""));
        }
    }

    internal class DirectoryServer
    {
        const int E_LOGON_FAILURE = unchecked((int)0x8007052E);
        const int E_NO_SUCH_DOMAIN = unchecked((int)0x8007054B);
        const int E_SERVER_DOWN = unchecked((int)0x8007203A);
        const int E_NO_SUCH_OBJECT = unchecked((int)0x80072030);
        const int E_OPERATIONS_ERROR = unchecked((int)0x80072020);
        const string PagedResultsOid = "1.2.840.113556.1.4.319";
        static readonly HashSet<string> Binary = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "objectGUID", "objectSid" };

        // One connection per server and logon, kept for the life of the process: Novell's
        // Disconnect aborts its reader thread (Thread.Abort), which Mono 6.8 does not always survive.
        static readonly Dictionary<string, LdapConnection> s_connections = new Dictionary<string, LdapConnection>();

        readonly AdsPath m_path;
        readonly string m_domainDN;
        LdapConnection m_conn;
        LdapEntry m_rootDse;

        public DirectoryServer(AdsPath path, string user, string password)
        {
            m_path = path;
            m_conn = Connection("", null, null);
            IPAddress ip;
            if (path.Host != null && !path.Host.Contains(":") && !IPAddress.TryParse(path.Host, out ip)
                && !string.Equals(path.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(path.Host, Server.Split(':')[0], StringComparison.OrdinalIgnoreCase))
            {
                m_domainDN = DomainDN(path.Host);
                if (m_domainDN == null)
                    throw new COMException("The specified domain either does not exist or could not be contacted.", E_NO_SUCH_DOMAIN);
            }
            if (!string.IsNullOrEmpty(user))
                m_conn = Connection(user + "\n" + password, UserDN(user), password ?? "");
        }

        static string Server
        {
            get
            {
                string server = Environment.GetEnvironmentVariable("DIRECTORY_SERVER");
                return string.IsNullOrEmpty(server) ? "127.0.0.1:" + (Environment.GetEnvironmentVariable("DIRECTORY_PORT") ?? "3899") : server;
            }
        }

        /// <summary>The connection of a logon (anonymous without a DN), bound on first use.</summary>
        static LdapConnection Connection(string logon, string dn, string password)
        {
            // Every path goes to this one server and port, GC paths included, whereas ADSI sends a
            // GC path to the global catalog on port 3268.
            string server = Server;
            lock (s_connections)
            {
                LdapConnection conn;
                if (s_connections.TryGetValue(server + "\n" + logon, out conn))
                    return conn;
                conn = new LdapConnection();
                try
                {
                    conn.Connect(server.Substring(0, server.LastIndexOf(':')), int.Parse(server.Substring(server.LastIndexOf(':') + 1)));
                    if (dn != null)
                        conn.Bind(LdapConnection.Ldap_V3, dn, password);
                }
                catch (LdapException e)
                {
                    if (e.ResultCode == LdapException.INVALID_CREDENTIALS || e.ResultCode == LdapException.UNWILLING_TO_PERFORM)
                        throw new DirectoryServicesCOMException("The user name or password is incorrect.", E_LOGON_FAILURE);
                    throw Error(e);
                }
                s_connections[server + "\n" + logon] = conn;
                return conn;
            }
        }

        public AdsPath Path { get { return m_path; } }

        /// <summary>The domain the path's host names; null for a server address.</summary>
        public string DomainOfHost { get { return m_domainDN; } }

        public LdapEntry RootDse
        {
            get { return m_rootDse ?? (m_rootDse = Read("", new string[] { "*", "+" })); }
        }

        public string RootDseValue(string name)
        {
            LdapAttribute a = RootDse.getAttribute(name);
            return a == null ? null : a.StringValue;
        }

        /// <summary>The DN the path names: its own, else its domain's, else the server's default.</summary>
        public string BaseDN
        {
            get
            {
                if (m_path.DN.Length > 0)
                    return m_path.DN;
                return m_domainDN ?? RootDseValue("defaultNamingContext") ?? RootDseValue("namingContexts");
            }
        }

        /// <summary>The forest's domain partitions (crossRef entries with a NetBIOS name).</summary>
        public List<LdapEntry> Partitions(string filter)
        {
            return Search("CN=Partitions," + RootDseValue("configurationNamingContext"), LdapConnection.SCOPE_ONE,
                "(&(objectClass=crossRef)(nETBIOSName=*)" + filter + ")", new string[] { "nCName", "dnsRoot", "nETBIOSName" }, 0, 0);
        }

        public string DomainDN(string name)
        {
            List<LdapEntry> found = Partitions("(|(dnsRoot=" + Escape(name) + ")(nETBIOSName=" + Escape(name) + "))");
            return found.Count == 0 ? null : found[0].getAttribute("nCName").StringValue;
        }

        string UserDN(string user)
        {
            if (user.Contains("="))
                return user;
            string domainDN;
            string sam = user;
            int slash = user.IndexOf('\\');
            int at = user.IndexOf('@');
            if (slash >= 0)
            {
                domainDN = DomainDN(user.Substring(0, slash));
                sam = user.Substring(slash + 1);
            }
            else if (at >= 0)
            {
                domainDN = DomainDN(user.Substring(at + 1));
                sam = user.Substring(0, at);
            }
            else
            {
                string baseDN = m_path.IsRootDse ? m_domainDN ?? RootDseValue("defaultNamingContext") : BaseDN;
                int dc = baseDN.IndexOf("DC=", StringComparison.OrdinalIgnoreCase);
                domainDN = dc < 0 ? null : baseDN.Substring(dc);
            }
            if (domainDN != null)
            {
                List<LdapEntry> found = Search(domainDN, LdapConnection.SCOPE_SUB, "(sAMAccountName=" + Escape(sam) + ")", new string[] { "1.1" }, 0, 1);
                if (found.Count > 0)
                    return found[0].DN;
            }
            throw new DirectoryServicesCOMException("The user name or password is incorrect.", E_LOGON_FAILURE);
        }

        public LdapEntry Read(string dn, string[] attrs)
        {
            List<LdapEntry> found = Search(dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", attrs, 0, 0);
            if (found.Count == 0)
                throw new DirectoryServicesCOMException("There is no such object on the server.", E_NO_SUCH_OBJECT);
            return found[0];
        }

        /// <summary>
        /// Searches with the paged results control when pageSize is set, page after page until the
        /// server's cookie is empty. Continuation references into other partitions are skipped, as a
        /// domain controller's search does not cross into another domain.
        /// </summary>
        public List<LdapEntry> Search(string baseDN, int scope, string filter, string[] attrs, int pageSize, int sizeLimit)
        {
            List<LdapEntry> found = new List<LdapEntry>();
            sbyte[] cookie = new sbyte[0];
            try
            {
                do
                {
                    LdapSearchConstraints cons = new LdapSearchConstraints();
                    cons.ReferralFollowing = false;
                    cons.MaxResults = sizeLimit;
                    if (pageSize > 0)
                        cons.setControls(new LdapControl(PagedResultsOid, false, PagedValue(pageSize, cookie)));
                    LdapSearchResults results = m_conn.Search(baseDN, scope, filter, attrs, false, cons);
                    while (results.hasMore())
                    {
                        try
                        {
                            found.Add(results.next());
                        }
                        catch (LdapReferralException)
                        {
                        }
                        catch (LdapException e)
                        {
                            if (e.ResultCode != LdapException.SIZE_LIMIT_EXCEEDED)
                                throw;
                        }
                    }
                    cookie = pageSize > 0 ? Cookie(results.ResponseControls) : new sbyte[0];
                }
                while (cookie.Length > 0);
            }
            catch (LdapException e)
            {
                if (e.ResultCode == LdapException.CONNECT_ERROR || e.ResultCode == LdapException.SERVER_DOWN)
                    lock (s_connections)
                        foreach (KeyValuePair<string, LdapConnection> c in new List<KeyValuePair<string, LdapConnection>>(s_connections))
                            if (c.Value == m_conn)
                                s_connections.Remove(c.Key);
                throw Error(e);
            }
            return found;
        }

        static Exception Error(LdapException e)
        {
            if (e.ResultCode == LdapException.CONNECT_ERROR || e.ResultCode == LdapException.SERVER_DOWN)
                return new COMException("The server is not operational.", E_SERVER_DOWN);
            if (e.ResultCode == LdapException.NO_SUCH_OBJECT)
                return new DirectoryServicesCOMException("There is no such object on the server.", E_NO_SUCH_OBJECT);
            if (e.ResultCode == LdapException.FILTER_ERROR)
                return new ArgumentException("The search filter is invalid.", e);
            return new DirectoryServicesCOMException(e.Message, E_OPERATIONS_ERROR);
        }

        // realSearchControlValue ::= SEQUENCE { size INTEGER, cookie OCTET STRING } (RFC 2696)
        static sbyte[] PagedValue(int size, sbyte[] cookie)
        {
            List<byte> body = new List<byte>();
            int v = size;
            do
            {
                body.Insert(0, (byte)v);
                v >>= 8;
            }
            while (v > 0 || body[0] >= 0x80);
            body.InsertRange(0, new byte[] { 0x02, (byte)body.Count });
            body.Add(0x04);
            body.AddRange(Length(cookie.Length));
            body.AddRange(Bytes(cookie));
            List<byte> value = new List<byte> { 0x30 };
            value.AddRange(Length(body.Count));
            value.AddRange(body);
            sbyte[] result = new sbyte[value.Count];
            Buffer.BlockCopy(value.ToArray(), 0, result, 0, result.Length);
            return result;
        }

        static byte[] Length(int n)
        {
            return n < 0x80 ? new byte[] { (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
        }

        static sbyte[] Cookie(LdapControl[] controls)
        {
            foreach (LdapControl control in controls ?? new LdapControl[0])
            {
                if (control.ID != PagedResultsOid)
                    continue;
                byte[] v = Bytes(control.getValue());
                int i = 1;
                ReadLength(v, ref i);                     // SEQUENCE
                i++;
                int size = ReadLength(v, ref i);          // INTEGER: the server's size estimate
                i += size;
                i++;
                int n = ReadLength(v, ref i);             // OCTET STRING: the cookie
                sbyte[] cookie = new sbyte[n];
                Buffer.BlockCopy(v, i, cookie, 0, n);
                return cookie;
            }
            return new sbyte[0];
        }

        static int ReadLength(byte[] v, ref int i)
        {
            int n = v[i++];
            if (n < 0x80)
                return n;
            int len = 0;
            for (int k = n & 0x7f; k > 0; k--)
                len = (len << 8) | v[i++];
            return len;
        }

        /// <summary>An entry's attributes as ADSI gives them: binary ones as byte[], others as strings.</summary>
        public static Dictionary<string, List<object>> Values(LdapEntry entry)
        {
            Dictionary<string, List<object>> values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (LdapAttribute a in entry.getAttributeSet())
            {
                List<object> list = new List<object>();
                // Only these two come back as byte[], and every other attribute comes back as a
                // string. ADSI also gives byte[] for other octet strings such as sIDHistory, and
                // Int32 for integer attributes such as userAccountControl.
                if (Binary.Contains(a.Name))
                    foreach (sbyte[] v in a.ByteValueArray)
                        list.Add(Bytes(v));
                else
                    list.AddRange(a.StringValueArray);
                values[a.Name] = list;
            }
            if (!values.ContainsKey("distinguishedName") && entry.DN.Length > 0)
                values["distinguishedName"] = new List<object> { entry.DN };
            return values;
        }

        /// <summary>The entry's DN in AD's spelling (its distinguishedName; slapd writes "cn=" for "CN=").</summary>
        public static string DN(LdapEntry entry)
        {
            LdapAttribute dn = entry.getAttribute("distinguishedName");
            return dn == null ? entry.DN : dn.StringValue;
        }

        static byte[] Bytes(sbyte[] value)
        {
            byte[] bytes = new byte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
