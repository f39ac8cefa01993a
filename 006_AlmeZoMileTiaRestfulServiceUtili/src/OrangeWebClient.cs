/*
 * Provides a web client for the Orange IP-details endpoint that sends a client certificate and
 * applies a timeout. The certificate, server host and timeout are static, so they are set once for
 * the process and shared by every instance. SetCertificate must run before query builds a URL.
 * query starts an asynchronous download whose string result and context reach the
 * DownloadStringCompleted handlers.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{        
	public class OrangeWebClient : System.Net.WebClient
	{
		public string Result
		{
			get { return result_; }
			set { result_ = value; }
		}
		private string result_ = string.Empty;
        private static readonly ILog m_log = LogManager.GetLogger(typeof(OrangeWebClient));

        public static X509Certificate2 Certificate = null;
		public static int TimeoutInSecs = 30;
        public static string ServerHost = string.Empty;

        public static void SetCertificate(string serverHost, string certfilePath, string password)
        {
            // Loads only while no certificate is held. After a success, later calls change neither
            // the certificate nor the host, and a failed load leaves the host unchanged.
            if (Certificate == null)
            {
                try
                {
                    Certificate = new X509Certificate2(certfilePath, password,
                                                    X509KeyStorageFlags.PersistKeySet |
                                                    X509KeyStorageFlags.Exportable);
                    ServerHost = serverHost;
                }
                catch (System.Exception exception)
                {
                    Certificate = null;
                    m_log.ErrorFormat("Failed to load Certificate({0}). Error: {1}", certfilePath, exception.Message);
                }
            }
        }

		public static void SetTimeoutInSecs(int timeOutInSecs)
		{
			if (timeOutInSecs >= 0) 
			{
				TimeoutInSecs = timeOutInSecs;
			}
		}
		
		static OrangeWebClient()
		{
			// Registered on the process-wide ServicePointManager, so it takes part in validating
			// every HTTPS request, not only this client's; it accepts only certificates with no
			// policy errors.
			ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
		}
		private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
		{   
			return error == SslPolicyErrors.None;
		}


        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            // Converts seconds to milliseconds, so the default of 30 gives 30000.
            request.Timeout = TimeoutInSecs * 1000;
            request.ClientCertificates.Add(Certificate);
            return request;
        }

        public void query(string ipAddress, Object context)
        {
            DateTime dt = DateTime.Now;
            // Local time with milliseconds, followed by the UTC offset without its colon; for
            // example, an offset of +09:00 becomes +0900. The whole value is then URL-encoded for
            // the query string.
            String time = String.Format("{0}{1}", dt.ToString("yyyy-MM-ddTHH:mm:ss.fff"), dt.ToString("%K").Replace(":", ""));
            string url = string.Format("https://{0}/zinnia_api-ip/ipDetails?ipAddress={1}&timestamp={2}", OrangeWebClient.ServerHost, ipAddress, HttpUtility.UrlEncode(time));
            m_log.DebugFormat("Query Orange: ({0})", url);

            DownloadStringAsync(new Uri(url), context);
        }
    }
}
