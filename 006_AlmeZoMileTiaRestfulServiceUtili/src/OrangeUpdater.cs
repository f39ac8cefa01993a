/*
 * Handles a query store's UpdateResult event for the Orange service. A null result only logs each
 * affected log. Otherwise the JSON object's hostname, owner, unit, deviceType and macAddress
 * fields are copied into InterestedHost, HostOwner, Service, DeviceType and MACAddress of every
 * log under that key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Newtonsoft.Json.Linq;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    class OrangeUpdater<T> where T : TaggableLog
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(OrangeUpdater<T>));

        public void QueryStoreUpdateResult(QueryStore<T> sender, List<T> logs, Object result)
        {
            if (result == null)
            {
                foreach (T log in logs)
                {
                    m_log.DebugFormat("{0} No result for SID({1})",
                        MethodBase.GetCurrentMethod().Name,
                        log.SID.ToString());
                }
            }
            else
            {
                // The result must be a JSON object, and the same values go to all logs under the
                // key.
                JObject obj = (JObject)result;
                foreach (T log in logs)
                {
                    log.InterestedHost = (string)obj["hostname"];
                    log.HostOwner = (string)obj["owner"];
                    log.Service = (string)obj["unit"];
                    log.DeviceType = (string)obj["deviceType"];
                    log.MACAddress = (string)obj["macAddress"];
                    m_log.DebugFormat("{0} update SID({1}), InterestedHost({2})",
                        MethodBase.GetCurrentMethod().Name,
                        log.SID.ToString(),
                        log.InterestedHost);
                }
            }
        }
    }
}
