/*
 * Builds the tagging pipeline for DDILog batches and rates them by severity code. The constructor
 * adds WHOIS and reverse-DNS when they are named in the taggingServices string. It adds the Orange
 * service when the boolean flag is set. The order is WHOIS, then Orange, then reverse-DNS.
 * Geo-tagging is added later, once, by setConnectionString. Before the Orange service is added,
 * the shared client certificate and server host are set up from a certificate file and a host read
 * from a text file.
 */
using System.Collections.Generic;
using log4net;
using System.Reflection;
using System.IO;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDIServiceManager : ServiceManager<DDILog>
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DDIServiceManager));
        private GeoTaggingService<DDILog> geoTaggingService = null;
        /// <summary>
        /// Resolves the Orange server host. The trimmed contents of a text file in the working
        /// directory win when they are non-empty. A missing or empty file, or any read error, keeps
        /// the built-in default, and only the error case logs a warning.
        /// </summary>
        private static string GetOrangeServerHost()
        {
            string ServerHost = "203.0.113.9";
            string Filename = "./Orange.txt";
            try
            {
                if (File.Exists(Filename))
                {
                    string host = new StreamReader(Filename).ReadToEnd().Trim();
                    if (host != string.Empty)
                    {
                        ServerHost = host;
                        m_log.DebugFormat("ServerHost: {0}", ServerHost);
                    }
                    else
                    {
                        m_log.DebugFormat("Nothing within {0}. Apply default: {1}", Filename, ServerHost);
                    }
                }
                else
                {
                    m_log.DebugFormat("{0} not found. Apply default: {1}", Filename, ServerHost);
                }
            }
            catch (System.Exception )
            {
                m_log.WarnFormat("Failed to read {0}. Apply default: {1}", Filename, ServerHost);
            }

            return ServerHost;
        }

        public void setConnectionString(string connStr)
        {
            // Guards against adding a second geo-tagging service when the connection string is set
            // more than once.
            if (geoTaggingService == null)
            {
                geoTaggingService = new GeoTaggingService<DDILog>(connStr);
                addService(geoTaggingService);
            }
        }

        public DDIServiceManager(bool isEnabledOrangeService, string taggingServices, int maxTaggingDurationInMins)
            : base(maxTaggingDurationInMins)
        {
            Dictionary<string, int[]> serviceSettings = GetServiceSettings(taggingServices);

            if (taggingServices != string.Empty && taggingServices.ToLower().IndexOf(DDIServiceManager.WhoIs) >= 0)
            {
                int threadSize = serviceSettings[WhoIs][0];
                int cacheSize = serviceSettings[WhoIs][1];
                this.addService(new WhoisService<DDILog>(threadSize, cacheSize));
                m_log.DebugFormat("{0}, addService({1})", MethodBase.GetCurrentMethod().Name, WhoIs);
            }

            // Enabled by the flag alone, not by the taggingServices string, yet it still reads the
            // Orange entry of the parsed settings.
            if (isEnabledOrangeService)
            {
                string Filename = @".\Certificate\zinnia_api_client.p12";
                string Password = "CERTIFICATE_PASSWORD";

                // Must run before the service is added, because the client keeps the certificate
                // and host in static fields; only the first successful load is kept.
                OrangeWebClient.SetCertificate(GetOrangeServerHost(), Filename, Password);

                int threadSize = serviceSettings[Orange][0];
                int cacheSize = serviceSettings[Orange][1];
                this.addService(new OrangeService<DDILog>(threadSize, cacheSize));
                m_log.DebugFormat("{0}, addService({1})", MethodBase.GetCurrentMethod().Name, Orange);
            }

            if (taggingServices != string.Empty && taggingServices.ToLower().IndexOf(DDIServiceManager.rDNS) >= 0)
            {
                int threadSize = serviceSettings[rDNS][0];
                int cacheSize = serviceSettings[rDNS][1];
                this.addService(new RDnsService<DDILog>(threadSize, cacheSize));
                m_log.DebugFormat("{0}, addService({1})", MethodBase.GetCurrentMethod().Name, rDNS);
            }
        }

        public override void rating(List<DDILog> logs)
        {
            foreach(DDILog log in logs)
            {
                rateOverallScore(log);
            }
        }

        private void rateOverallScore(DDILog log)
        {
            int intECESeverityCode = log.ECESeverityCode;

            log.OverallScore = intECESeverityCode;
        }

    }
}
