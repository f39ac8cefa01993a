/*
 * Fills each log's ReverseDNS with the domain names hosted on its external IP, fetched from a
 * host-domains web API. query starts one asynchronous download per log that has an IP, passing the
 * batch counter and the log as user state. DownloadComplete parses the JSON reply, writes up to
 * ten comma-joined names into the log, and reports success or failure to the shared counter. Logs
 * without an IP are settled at once with an empty ReverseDNS.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using log4net;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    class DomainToolsHostDomainsService<T> : IService<T> where T : TaggableLog
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DomainToolsHostDomainsService<T>));

        /// <summary>
        /// Runs when a download finishes; the user state must be the two-item list built in query,
        /// with the counter first and the log second.
        /// </summary>
        private void DownloadComplete(object sender, DownloadStringCompletedEventArgs e)
        {
            System.Collections.ArrayList list = (System.Collections.ArrayList)(e.UserState);
            Counter<T> counter = (Counter<T>)list[0];
            T log = (T)list[1];

            try
            {
                // Reading Result throws when the download failed, so network errors land in the
                // catch and count as failures, as do JSON parse errors.
                JObject jsonResult = JObject.Parse(e.Result);
                // A reply without response.ip_addresses leaves ReverseDNS untouched but still
                // counts as a success.
                if (jsonResult["response"] != null && jsonResult["response"]["ip_addresses"] != null)
                {
                    JObject ipResult = (JObject)jsonResult["response"]["ip_addresses"];
                    string ip = ipResult["ip_address"] != null ? (string)ipResult["ip_address"] : "";
                    string dnCount = ipResult["domain_count"] != null ? (string)ipResult["domain_count"] : "0";
                    JArray dnResult = (JArray)ipResult["domain_names"];                    
                    List<string> dnList = new List<string>();

                    if (dnResult != null)
                    {
                        int maxRecords = 10;
                        int i = 0;
                        // maximum of 10 domain names
                        foreach (JToken d in dnResult)
                        {
                            string dn = (string)d;
                            dnList.Add(dn);
                            i++;
                            if (i >= maxRecords) break;
                        }
                    }

                    // No names, or a missing domain_names array, yields an empty string, which
                    // then replaces ReverseDNS.
                    String dnNames = string.Join(",", dnList.ToArray());
                    m_log.DebugFormat("{0}: IP({1}), Count({2}), DomainNames({3})",MethodBase.GetCurrentMethod().Name, ip, dnCount, dnNames);
                    log.ReverseDNS = dnNames;
                }
                counter.IncrementSuccess();
            }
            catch(Exception ex)
            {
                m_log.InfoFormat("{0}: failed to get DomainNames({1}. Exception: {2}",MethodBase.GetCurrentMethod().Name, log.QueryExternalIP, ex.Message);
                counter.IncrementFailure();
            }
        }

        public virtual void dispose()
        {
        }

        public void query(List<T> logs, ServiceCallback<T> callback)
        {
            // One counter covers the whole batch and is sized to logs.Count; skipped logs and
            // completed downloads each add one increment.
            Counter<T> counter = new Counter<T>(logs.Count, callback, "DomainTools");

            foreach (T log in logs)
            {
                if (log.QueryExternalIP == null || log.QueryExternalIP.Trim() == String.Empty)
                {
                    log.ReverseDNS = string.Empty;
                    counter.IncrementSuccess();
                    continue;
                }

                System.Collections.ArrayList userState = (new System.Collections.ArrayList(2));
                userState.Add(counter);
                userState.Add(log);

                WebClient client = new WebClient();
                client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(DownloadComplete);

                client.DownloadStringAsync(
                    new Uri(string.Format("http://api.domaintools.com/v1/{0}/host-domains/", log.QueryExternalIP)),
                    userState);

            }
        }
    }
}
