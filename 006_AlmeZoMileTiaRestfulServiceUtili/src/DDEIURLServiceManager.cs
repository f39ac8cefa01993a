/*
 * Sets up DDEIURLLog processing with at most one tagging service, WHOIS, which is added when its
 * name appears in the lowercased taggingServices string; rating then copies each log's risk level
 * into its overall score.
 */
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDEIURLServiceManager : ServiceManager<DDEIURLLog>
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DDEIURLServiceManager));

        public DDEIURLServiceManager(string taggingServices, int maxTaggingDurationInMins)
            : base(maxTaggingDurationInMins)
        {
            Dictionary<string, int[]> serviceSettings = GetServiceSettings(taggingServices);

            if (taggingServices != string.Empty && taggingServices.ToLower().IndexOf(DDEIURLServiceManager.WhoIs) >= 0)
            {
                // The WhoIs settings entry must hold at least two numbers; index 0 and index 1 go
                // to the service constructor in that order.
                int threadSize = serviceSettings[WhoIs][0];
                int cacheSize = serviceSettings[WhoIs][1];
                this.addService(new WhoisService<DDEIURLLog>(threadSize, cacheSize));
                m_log.DebugFormat("{0}, addService({1})", MethodBase.GetCurrentMethod().Name, WhoIs);
            }
        }

        public override void rating(List<DDEIURLLog> logs)
        {
            foreach (DDEIURLLog log in logs)
            {
                rating(log);
            }
        }

        private void rating(DDEIURLLog log)
        {
            log.OverallScore = log.RiskLevel;
        }
    }
}
