using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using AlmeZo.MileTia.Whois.NET;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    /// <summary>
    /// Retrieve whois location of an ip and assign it to the
    /// Destination attribute in the tasks.
    /// </summary>
    class IPLocationUpdater<T> where T : TaggableLog
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(IPLocationUpdater<T>));

        /// Take action based on result from whois geo location
        public void UpdateIPLocation(QueryStore<T> sender, List<T> logs, Object result)
        {
            // This cast throws InvalidCastException when result is not null and not a
            // WhoisResponse. A null result falls to the no-result branch.
            WhoisResponse geoResponse = (WhoisResponse)result;

            if (geoResponse != null && geoResponse.Country != null && geoResponse.Country != string.Empty) //Successfully retrieved location via whois
            {
                // Every log in the batch gets the same country, so the batch is expected to share
                // one queried IP.
                foreach (T log in logs)
                {
                    log.Destination = geoResponse.Country;
                    m_log.DebugFormat("WhoIsIPResult: IP({0}), Dest({1})", log.QueryExternalIP, log.Destination);
                }
            }
            else //Unable to verify whois location
            {
                // A missing or empty country leaves each log's Destination unchanged.
                foreach (T log in logs)
                {
                    m_log.DebugFormat("{0} No result for SID({1})", MethodBase.GetCurrentMethod().Name, log.SID.ToString());
                }
            }
        }
    }
}
