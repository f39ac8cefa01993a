/*
 * Resolves reverse DNS for each log's external IP and stores the domain list on the logs through
 * rDNSUpdater, reporting completion through a Counter. query groups logs by IP in a fresh
 * QueryStore and serves each distinct IP from the MemoryCache when it can. Otherwise it queues a
 * thread-pool work item that sends a PTR query over UDP through DnDns. The work item caches the
 * comma-joined names and counts one success per log of the IP, or one failure per log on any
 * exception.
 */
using System;
using System.Reflection;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using log4net;
using DnDns.Query;
using DnDns.Enums;
using System.Net.Sockets;
namespace AlmeZo.MileTia.RestfulServiceUtility
{
	public class RDnsService<T>:IService<T>
		where T:TaggableLog
    {
		private TimeSpan m_ttl = TimeSpan.Zero;
		public RDnsService ():base(){
			m_rDNSCache = new MemoryCache ("rDNS");
		}
		public RDnsService (int cacheSize):base(){
			m_rDNSCache = new MemoryCache ("rDNS",cacheSize);
		}
		public RDnsService (int cacheSize, int ttlInMins):base(){
			m_rDNSCache = new MemoryCache ("rDNS",cacheSize);
			m_ttl = TimeSpan.FromMinutes(ttlInMins);
		}

        private static readonly ILog m_log = LogManager.GetLogger(typeof(RDnsService<T>));

        private QueryStore<T> m_queryStore;
        private MemoryCache m_rDNSCache = null;

        /// <summary>
        /// Reverses the four dotted parts and appends in-addr.arpa, so a.b.c.d becomes
        /// d.c.b.a.in-addr.arpa. An unparseable string gives an empty string. Only IPv4 reaches
        /// this method, because query filters out IPv6.
        /// </summary>
        private string BuildQueryIP(string ip)
        {
            IPAddress address;
            if (IPAddress.TryParse(ip, out address))
            {
                char[] delimiters = { '.' };
                string[] tmpArrs = ip.Split(delimiters, 4);
                return string.Format("{0}.{1}.{2}.{3}.in-addr.arpa", tmpArrs[3], tmpArrs[2], tmpArrs[1], tmpArrs[0]);
            }
            return string.Empty;
        }

        /// <summary>
        /// Multi-thread version
        /// </summary>
        /// <param name="context"></param>
        private void rDNSThreadPoolCallback(Object context)
        {
            // The context is the { counter, ip, store } array queued by query.
            object[] parameters = (object[])context;
            Counter<T> counter = (Counter<T>)parameters[0];
            string ip = (string)parameters[1];
            QueryStore<T> queryStore = (QueryStore<T>)parameters[2];
            try
            {
                string reverseDNS = string.Empty;
                // An empty IP skips the lookup and the cache but still reaches UpdateQueryStore,
                // so its logs count as successes with an empty result.
                if (ip != string.Empty)
                {
                    string buildIP = BuildQueryIP(ip);
                    DnsQueryResponse r = new DnsQueryRequest().Resolve(buildIP, NsType.PTR, NsClass.INET, ProtocolType.Udp);

                    List<string> domains = new List<string>();
                    int num_of_domains = 0;
                    foreach (DnDns.Records.IDnsRecord i in r.Answers)
                    {
                        // Empty and root (".") answers are dropped, and a trailing dot is trimmed
                        // from the rest.
                        if (i.Answer == string.Empty || i.Answer == ".")
                            continue;
                        if ((i.Answer.Length > 0) && (i.Answer[i.Answer.Length - 1] == '.'))
                        { 
                            domains.Add(i.Answer.Substring(0, i.Answer.Length - 1));
                        }
                        else
                        {
                            domains.Add(i.Answer);
                        }
                        if (++num_of_domains >= 10) // at most ten domains
                            break;
                    }
                    // With no usable answers this is an empty string. It is cached as well, and
                    // because it is non-null, later lookups treat it as a cache hit while
                    // rDNSUpdater leaves those logs unchanged.
                    reverseDNS = string.Join(",", domains.ToArray());
                    m_log.DebugFormat("{0}: IP({1}), rDNS({2})", MethodBase.GetCurrentMethod().Name, ip, reverseDNS);
                    m_rDNSCache.Set(ip, reverseDNS, m_ttl);
                }
                m_log.DebugFormat("{0}: IncrementSuccess for rDNS DirectQuery: IP({1})", MethodBase.GetCurrentMethod().Name, ip);
                UpdateQueryStore(queryStore, counter, ip, reverseDNS);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Ex({1})", MethodBase.GetCurrentMethod().Name, e.Message);
                // Adding one failure per log keeps the counter at one increment per log even when
                // resolution throws.
                int logCount = queryStore.CountByKey(ip);
                m_log.DebugFormat("{0}: IncrementFailure: logCount({1})", MethodBase.GetCurrentMethod().Name, logCount.ToString());
                for (int cnt = 0; cnt < logCount; ++cnt)
                {
                    m_log.DebugFormat("{0}: IncrementFailure: cnt({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, cnt.ToString(), logCount.ToString());
                    counter.IncrementFailure();
                }
            }
        }


        /// <summary>
        /// There is nothing to cancel here. Work items already queued still finish and count, but
        /// the frozen store keeps their results off the logs.
        /// </summary>
        public virtual void dispose()
        {
            m_log.DebugFormat("{0}: dispose rDNS query", MethodBase.GetCurrentMethod().Name);
            m_queryStore.Freezed = true;// prevent further update for query result
            m_log.DebugFormat("{0}: dispose rDNS query done", MethodBase.GetCurrentMethod().Name);
        }

        public virtual void query(List<T> logs, ServiceCallback<T> callback)
        {
            m_queryStore = new QueryStore<T>();

            rDNSUpdater<T> updater = new rDNSUpdater<T>();
            m_queryStore.UpdateResult += updater.Update_rDNS;

            // The threshold is the log count, and skipped, cached and resolved logs each add one
            // increment.
            Counter<T> counter = new Counter<T>(logs.Count, callback, "rDNS");
            foreach (T log in logs)
            {
                IPAddress address;
                bool parseResult = IPAddress.TryParse(log.QueryExternalIP, out address);
                // The intranet test is the reverse of OrangeService's, so only public IPv4
                // addresses are resolved. Skipped logs get an empty ReverseDNS and count as
                // successes at once.
                if (
                    (log.QueryExternalIP == null) ||
                    (log.QueryExternalIP.Trim() == string.Empty) ||
                    (parseResult == false) ||
                    (isIPV6(address) == true) ||
                    (IPAddressMask.IsOnIntranet(address) == true)
                    )
                {
                    m_log.DebugFormat("rDNS service. {0}: No need to query for IP ({1})", Helper.GetMethodName(MethodBase.GetCurrentMethod().Name), log.QueryExternalIP);
                    log.ReverseDNS = string.Empty;
                    counter.IncrementSuccess();
                    continue;
                }
                m_queryStore.Add(log.QueryExternalIP, log);
            }

            foreach (string ip in m_queryStore.Keys)
            {
                object cacheObj = m_rDNSCache.Get(ip);
                if (cacheObj != null)
                {
                    m_log.DebugFormat("{0}: IncrementSuccess for rDNS from Cache: IP({1})", MethodBase.GetCurrentMethod().Name, ip);
                    UpdateQueryStore(m_queryStore, counter, ip, cacheObj);
                }
                else
                {
                    m_log.DebugFormat("{0}: query rDNS: IP({1})", MethodBase.GetCurrentMethod().Name, ip);
                    // Each distinct uncached IP gets its own work item, and query returns without
                    // waiting for them. The Counter's callback signals when all logs are done.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.rDNSThreadPoolCallback), new Object[] { counter, ip, m_queryStore });
                }
            }
        }


        /// <summary>
        /// Update runs first, so rDNSUpdater has written the names before the counter can reach its
        /// threshold.
        /// </summary>
        private void UpdateQueryStore(QueryStore<T> queryStore, Counter<T> counter, string ip, object result)
        {
            queryStore.Update(ip, result);
            int logCount = queryStore.CountByKey(ip);
            m_log.DebugFormat("{0}: IncrementSuccess for rDNS: ip({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, ip, logCount.ToString());
            for (int cnt = 0; cnt < logCount; ++cnt)
            {
                m_log.DebugFormat("{0}: IncrementSuccess for rDNS: cnt({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, cnt.ToString(), logCount.ToString());
                counter.IncrementSuccess();
            }
        }

        private bool isIPV6(IPAddress address)
        {
            bool retVal = false;
            if (address == null)
            {
                retVal = false;
            }
            else
                retVal = (address.AddressFamily == AddressFamily.InterNetworkV6);
            return retVal;
        }
    }
}
