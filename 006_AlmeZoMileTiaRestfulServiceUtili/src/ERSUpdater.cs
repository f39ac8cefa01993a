/*
 * Handles a query store's UpdateResult event for ERS, writing the boxed int rating into IPRating
 * of every log stored under the answered IP.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    class ERSUpdater<T> where T : TaggableLog
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(ERSUpdater<T>));

        public void UpdateERS(QueryStore<T> sender, List<T> logs, Object result)
        {
            // ERSService passes the int rating it computed or cached, so this unboxing expects an
            // int.
            int ipRating = (int)result;
            foreach (T log in logs)
            {
                log.IPRating = ipRating;
                m_log.DebugFormat("{0} ERS for SID({1}), IPRating({2})",
                    MethodBase.GetCurrentMethod().Name,
                    log.SID.ToString(),
                    log.IPRating.ToString());
            }
        }
    }
}
