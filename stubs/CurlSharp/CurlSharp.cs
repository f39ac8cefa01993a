// Stands in for CurlSharp (the .NET binding of libcurl), which no registry serves: only the members
// sCloudProcessor's CurlWrapper methods call. Each transfer is handed on to HttpWebRequest.
// TLS follows libcurl's defaults: the peer is verified (SslVerifyPeer 1) and its name checked
// (SslVerifyhost 2) against the system store, plus the PEM bundle named by CURL_CA_BUNDLE, if set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CurlSharp
{
    public enum CurlCode
    {
        Ok = 0,
        UnsupportedProtocol = 1,
        FailedInit = 2,
        UrlMalformat = 3,
        CouldntResolveHost = 6,
        CouldntConnect = 7,
        WriteError = 23,
        OperationTimeouted = 28,
        SslConnectError = 35,
        GotNothing = 52,
        SendError = 55,
        RecvError = 56,
        PeerFailedVerification = 60,
        LoginDenied = 67
    }

    [Flags]
    public enum CurlInitFlag
    {
        Nothing = 0,
        Ssl = 1,
        Win32 = 2,
        All = 3
    }

    public enum CurlOption
    {
        Url = 10002,
        PostFields = 10015,
        HttpHeader = 10023,
        HttpPost = 47,
        PostFieldSize = 60,
        SslVerifyPeer = 64,
        SslVerifyhost = 81,
        HttpGet = 80
    }

    public enum CurlInfo
    {
        ResponseCode = 0x200002
    }

    public delegate int CurlWriteCallback(byte[] buf, int size, int nmemb, object extraData);

    public static class Curl
    {
        private static int s_initCount;

        /// <summary>
        /// The flags are ignored and nothing is set up; libcurl's global init uses them to choose
        /// which subsystems to start.
        /// </summary>
        public static CurlCode GlobalInit(CurlInitFlag flags)
        {
            s_initCount++;
            return CurlCode.Ok;
        }

        public static void GlobalCleanup()
        {
            if (s_initCount > 0)
                s_initCount--;
        }
    }

    public class CurlSlist : IDisposable
    {
        private readonly List<string> m_items = new List<string>();

        public void Append(string str)
        {
            m_items.Add(str);
        }

        internal IList<string> Strings
        {
            get { return m_items; }
        }

        public void Dispose()
        {
            m_items.Clear();
        }
    }

    public class CurlEasy : IDisposable
    {
        private string m_url;
        private bool m_post;
        private string m_postFields;
        private long m_postFieldSize = -1;
        private long m_verifyPeer = 1;
        private long m_verifyHost = 2;
        private int m_responseCode;

        public CurlSlist HttpHeader { get; set; }
        public CurlWriteCallback WriteFunction { get; set; }
        public object WriteData { get; set; }

        public CurlCode SetOpt(CurlOption option, object value)
        {
            switch (option)
            {
                case CurlOption.Url: m_url = Convert.ToString(value); break;
                case CurlOption.HttpGet: if (Convert.ToInt64(value) != 0) m_post = false; break;
                case CurlOption.HttpPost: m_post = Convert.ToInt64(value) != 0; break;
                case CurlOption.PostFields: m_postFields = Convert.ToString(value); m_post = true; break;
                case CurlOption.PostFieldSize: m_postFieldSize = Convert.ToInt64(value); break;
                case CurlOption.SslVerifyPeer: m_verifyPeer = Convert.ToInt64(value); break;
                case CurlOption.SslVerifyhost: m_verifyHost = Convert.ToInt64(value); break;
                case CurlOption.HttpHeader: HttpHeader = (CurlSlist)value; break;
                // An option not listed here is not applied and gives UnsupportedProtocol, though
                // libcurl accepts many more options.
                default: return CurlCode.UnsupportedProtocol;
            }
            return CurlCode.Ok;
        }

        public CurlCode GetInfo(CurlInfo info, ref int value)
        {
            if (info != CurlInfo.ResponseCode)
                return CurlCode.UnsupportedProtocol;
            value = m_responseCode;
            return CurlCode.Ok;
        }

        public CurlCode Perform()
        {
            m_responseCode = 0;
            HttpWebRequest req;
            try
            {
                req = (HttpWebRequest)WebRequest.Create(m_url);
            }
            catch (Exception)
            {
                return CurlCode.UrlMalformat;
            }
            // HttpWebRequest's default 100-second timeout applies here, while libcurl sets no
            // transfer timeout unless one is asked for.
            req.Method = m_post ? "POST" : "GET";
            req.AllowAutoRedirect = false;
            req.ServerCertificateValidationCallback = ValidateServerCertificate;
            if (HttpHeader != null)
            {
                foreach (string line in HttpHeader.Strings)
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0)
                        continue;
                    string name = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        req.ContentType = value;
                    else if (string.Equals(name, "User-Agent", StringComparison.OrdinalIgnoreCase))
                        req.UserAgent = value;
                    else if (string.Equals(name, "Accept", StringComparison.OrdinalIgnoreCase))
                        req.Accept = value;
                    else
                        req.Headers[name] = value;
                }
            }

            try
            {
                if (m_post)
                {
                    byte[] body = Encoding.UTF8.GetBytes(m_postFields ?? string.Empty);
                    int length = (m_postFieldSize >= 0 && m_postFieldSize < body.Length) ? (int)m_postFieldSize : body.Length;
                    if (req.ContentType == null)
                        req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = length;
                    using (Stream reqStream = req.GetRequestStream())
                        reqStream.Write(body, 0, length);
                }

                HttpWebResponse resp;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException we)
                {
                    // libcurl reports any HTTP status as a completed transfer.
                    if (we.Response == null)
                        throw;
                    resp = (HttpWebResponse)we.Response;
                }

                using (resp)
                {
                    m_responseCode = (int)resp.StatusCode;
                    using (Stream respStream = resp.GetResponseStream())
                    {
                        byte[] chunk = new byte[16384];
                        int read;
                        while ((read = respStream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            // Without a write callback, the body is read and thrown away.
                            // libcurl's default writer prints it to stdout.
                            if (WriteFunction == null)
                                continue;
                            byte[] buf = new byte[read];
                            Array.Copy(chunk, buf, read);
                            if (WriteFunction(buf, 1, read, WriteData) != read)
                                return CurlCode.WriteError;
                        }
                    }
                }
            }
            catch (WebException we)
            {
                return MapStatus(we.Status);
            }
            catch (IOException)
            {
                return CurlCode.RecvError;
            }
            return CurlCode.Ok;
        }

        private static CurlCode MapStatus(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure: return CurlCode.CouldntResolveHost;
                case WebExceptionStatus.ConnectFailure: return CurlCode.CouldntConnect;
                case WebExceptionStatus.Timeout: return CurlCode.OperationTimeouted;
                case WebExceptionStatus.TrustFailure: return CurlCode.PeerFailedVerification;
                case WebExceptionStatus.SecureChannelFailure: return CurlCode.SslConnectError;
                case WebExceptionStatus.SendFailure: return CurlCode.SendError;
                default: return CurlCode.RecvError;
            }
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (m_verifyPeer == 0)
                return true;
            if (m_verifyHost != 0 && (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                return false;
            if ((errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None)
                return true;
            if (certificate == null || (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
                return false;
            return ChainsToBundle(new X509Certificate2(certificate));
        }

        /// <summary>
        /// libcurl's CA bundle: the chain must end at one of the certificates in CURL_CA_BUNDLE.
        /// </summary>
        private static bool ChainsToBundle(X509Certificate2 leaf)
        {
            string bundle = Environment.GetEnvironmentVariable("CURL_CA_BUNDLE");
            if (string.IsNullOrEmpty(bundle) || !File.Exists(bundle))
                return false;
            X509Certificate2Collection cas = ReadPemBundle(File.ReadAllText(bundle));
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.ExtraStore.AddRange(cas);
            if (!chain.Build(leaf) && chain.ChainElements.Count == 0)
                return false;
            X509Certificate2 root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            foreach (X509Certificate2 ca in cas)
            {
                if (ca.Thumbprint == root.Thumbprint)
                    return true;
            }
            return false;
        }

        private static X509Certificate2Collection ReadPemBundle(string pem)
        {
            const string begin = "-----BEGIN CERTIFICATE-----";
            const string end = "-----END CERTIFICATE-----";
            X509Certificate2Collection certs = new X509Certificate2Collection();
            int pos = 0;
            while ((pos = pem.IndexOf(begin, pos, StringComparison.Ordinal)) >= 0)
            {
                int stop = pem.IndexOf(end, pos, StringComparison.Ordinal);
                if (stop < 0)
                    break;
                string b64 = pem.Substring(pos + begin.Length, stop - pos - begin.Length);
                certs.Add(new X509Certificate2(Convert.FromBase64String(b64.Replace("\r", "").Replace("\n", "").Trim())));
                pos = stop + end.Length;
            }
            return certs;
        }

        public void Dispose()
        {
        }
    }
}
