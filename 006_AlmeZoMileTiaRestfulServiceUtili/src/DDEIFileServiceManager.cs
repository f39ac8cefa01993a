/*
 * Rates DDEIFileLog batches without adding any tagging services of its own; each log's overall
 * score is copied straight from its risk level.
 */
using System.Collections.Generic;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDEIFileServiceManager : ServiceManager<DDEIFileLog>
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DDEIFileServiceManager));
                
        /// <summary>
        /// Only forwards the tagging time limit to the base manager; no services are registered
        /// here.
        /// </summary>
        public DDEIFileServiceManager(int maxTaggingDurationInMins) : base(maxTaggingDurationInMins)
        {
        }

        public override void rating(List<DDEIFileLog> logs)
        {
            foreach (DDEIFileLog log in logs)
            {
                rating(log);
            }
        }

        private void rating(DDEIFileLog log)
        {
            log.OverallScore = log.RiskLevel;
        }
    }
}
