/*
 * Builds the tagging pipeline for DDEILog batches and rates them. The constructor parses
 * per-service settings from the taggingServices string. It then adds the ERS, WHOIS and
 * reverse-DNS services whose names appear in that string, in that order. The geo-tagging service
 * joins later, once, through setConnectionString. Rating copies each log's severity into its
 * overall score.
 */
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDEIServiceManager : ServiceManager<DDEILog>
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DDEIServiceManager));
        /// <summary>
        /// Stays null until setConnectionString runs; its non-null state is what keeps a second
        /// call from adding a duplicate service.
        /// </summary>
        private GeoTaggingService<DDEILog> geoTaggingService;
         
        public DDEIServiceManager(string taggingServices, int maxTaggingDurationInMins)
            : base(maxTaggingDurationInMins)
        {
            Dictionary<string, int[]> serviceSettings = GetServiceSettings(taggingServices);
            // Each service is enabled by a substring test on the lowercased setting, and its two
            // numbers come from the settings entry under the same name; an empty setting adds no
            // services.
            if (taggingServices != string.Empty && taggingServices.ToLower().IndexOf(ERS) >= 0)
            {
                int threadSize = serviceSettings[ERS][0];
                int cacheSize = serviceSettings[ERS][1];
                this.addService(new ERSService<DDEILog>(threadSize, cacheSize));
                m_log.DebugFormat("{0}, addService({1})", MethodBase.GetCurrentMethod().Name, ERS);
            }
             
            if (taggingServices != string.Empty && taggingServices.ToLower().IndexOf(DDEIServiceManager.WhoIs) >= 0)
            {
                int threadSize = serviceSettings[WhoIs][0];
                int cacheSize = serviceSettings[WhoIs][1];
                this.addService(new WhoisService<DDEILog>(threadSize, cacheSize));
                m_log.DebugFormat("{0}, addService({1})", MethodBase.GetCurrentMethod().Name, WhoIs);
            }

            if (taggingServices != string.Empty && taggingServices.ToLower().IndexOf(DDEIServiceManager.rDNS) >= 0)
            {
                int threadSize = serviceSettings[rDNS][0];
                int cacheSize = serviceSettings[rDNS][1];
                this.addService(new RDnsService<DDEILog>(threadSize, cacheSize));
                m_log.DebugFormat("{0}, addService({1})", MethodBase.GetCurrentMethod().Name, rDNS);
            }
        }
        
        public void setConnectionString(string connStr)
        {
            // Only the first connection string takes effect; later calls are ignored, even when
            // they pass a different string.
            if (geoTaggingService == null)
            {
                geoTaggingService = new GeoTaggingService<DDEILog>(connStr);
                addService(geoTaggingService);
            }
        }

        public override void rating(List<DDEILog> logs)
        {
            foreach(DDEILog log in logs)
            {
                rateOverallScore(log);
            }
        }

        private void rateOverallScore(DDEILog log)
        {
            log.OverallScore = log.Severity;
        }

    }
}
