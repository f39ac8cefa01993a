/*
 * Copies one WHOIS lookup result onto a batch of log objects, or logs each log's SID at debug
 * level when there is no result.
 */
using System;
using log4net;
using System.Collections.Generic;
using AlmeZo.MileTia.Whois.NET;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    class WhoIsDomainUpdater<T> where T : TaggableLog
    {
        static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(WhoIsDomainUpdater<T>));
        public void UpdateWhoIs(QueryStore<T> sender, List<T> logs, object result)
        {
            // A direct cast, so a result of another type throws InvalidCastException while null
            // goes to the else branch. Casting to object makes the null check a plain reference
            // comparison.
            WhoisResponse response = (WhoisResponse)result;
            if ((object)response != null)
            {
                foreach (var log in logs)
                {
                    log.Registrar = response.Registrar;
                    log.Registrant = response.OrganizationName;
                    // A default CreationTime leaves any CreatedDate already on the log unchanged.
                    if (response.CreationTime != default(DateTime))
                        log.CreatedDate = response.CreationTime;
                    m_log.DebugFormat("WhosIsDomainResult: Registrar({0}), Registrant({1})", log.Registrar, log.Registrant);
                }
            }
            else
            {
                foreach (var log in logs)
                {
                    m_log.DebugFormat("{0} No result for SID({1})", System.Reflection.MethodInfo.GetCurrentMethod().Name, log.SID.ToString());
                }
            }
        }
    }
}
