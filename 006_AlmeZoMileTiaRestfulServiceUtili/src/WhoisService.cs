/*
 * Adds WHOIS data to a batch of logs, keyed by the host in each log's URL, and reports progress
 * through a Counter built for the batch. query groups logs by host in a QueryStore, answers hosts
 * found in a MemoryCache at once, and sends the rest to asynchronous WHOIS lookups whose
 * completion handler caches the response and updates the store. Logs without a usable host count
 * as success straight away. The others are counted, once per log sharing the host, when that
 * host's result arrives. dispose freezes the store from the latest query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using log4net;
using System.Net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    /// <summary>
    /// Contract for services that process a list of TaggableLog items and report through a
    /// ServiceCallback.
    /// </summary>
    public interface IService<T> where T : TaggableLog
    {
        /// <summary>
        /// Results may arrive asynchronously, so completion is signalled through the callback
        /// rather than on return.
        /// </summary>
        void query(List<T> list, ServiceCallback<T> callback);
        void dispose();
    }

    public class WhoisService<T> : IService<T> where T : TaggableLog
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(WhoisService<T>));
        /// <summary>
        /// Maps a host name to its WHOIS response and outlives each query call, so a host resolved
        /// in one batch is served from here in later batches.
        /// </summary>
        private MemoryCache m_domainCache = null;
        /// <summary>
        /// Lifetime passed to the cache on each Set; it stays TimeSpan.Zero unless the
        /// three-argument constructor is used.
        /// </summary>
        private TimeSpan m_ttl = TimeSpan.Zero;
        /// <summary>
        /// Holds only the store of the most recent query call, and dispose acts on this one.
        /// </summary>
        private QueryStore<T> m_domainQueryStore = null;
        
        public WhoisService()
        {
            m_domainCache = new MemoryCache("domain");
        }

        public WhoisService(int cacheSize)
        {
            m_domainCache = new MemoryCache("domain", cacheSize);
        }

        public WhoisService(int cacheSize, int ttlInMins)
        {
            m_domainCache = new MemoryCache("domain", cacheSize);
            m_ttl = TimeSpan.FromMinutes(ttlInMins);
        }

        /// <summary>
        /// True for any string IPAddress.TryParse accepts, whether IPv4 or IPv6; such hosts are not
        /// sent to WHOIS.
        /// </summary>
        private bool isAnIP(string ip) 
        {
            IPAddress tmpV4Client;

            if (IPAddress.TryParse(ip, out tmpV4Client))
                return true;

            return false;
        }

            public virtual void query(List<T> logs, ServiceCallback<T> callback)
        {
            // A new store is made on each call and the field is replaced; callbacks still
            // pending from an earlier call update their own store, carried in the context.
            m_domainQueryStore = new QueryStore<T>();
            // The updater subscribes to this store's UpdateResult event only, so it is tied to
            // this batch.
            var whoIsUpdater = new WhoIsDomainUpdater<T>();
            m_domainQueryStore.UpdateResult += whoIsUpdater.UpdateWhoIs;
            
            // Expects logs.Count outcomes, e.g. for 3 logs where two share a.com and one has no
            // URL: one success below, then two when a.com resolves.
            var counter = new Counter<T>(logs.Count, callback, "WhoIs");

            foreach (var log in logs)
            {
                var domain = _getDomainName(log);
                // Skipped logs still count as success so the counter can reach its total.
                if ( domain == null || domain.Trim() == string.Empty || isAnIP(domain))
                {
                    m_log.DebugFormat("WhoIs service. {0}: No need to query for domain ({1})", Helper.GetMethodName(MethodBase.GetCurrentMethod().Name), domain);
                    counter.IncrementSuccess();
                }
                else
                {
                    m_log.DebugFormat("{0}: WhoIs: Filtered Domain({1})", Helper.GetMethodName(MethodBase.GetCurrentMethod().Name), domain);
                    // Logs with the same host share one key, so each host is looked up once per
                    // batch.
                    m_domainQueryStore.Add(domain, log);
                }
            }
            // query for domains
            foreach (var key in m_domainQueryStore.Keys)
            {
                // On a cache hit the update runs synchronously inside this loop, so the counter
                // may complete before query returns.
                var cacheObj = m_domainCache.Get(key);
                // QueryDomainsCompleted casts these back by index, so the order counter, key,
                // store must stay as is.
                var context = new object[] { counter, key, m_domainQueryStore };
                if (cacheObj != null)
                {
                    m_log.DebugFormat("{0}: IncrementSuccess for WhoIs Domain from Cache: domain({1})", MethodBase.GetCurrentMethod().Name, key);
                    UpdateQueryStore(m_domainQueryStore, counter, key, cacheObj);                    
                }
                else
		        {
                    InternalQuery(key, context, true);
		        }
            }
        }

        /// <summary>
        /// Writes the result into the store, then adds one success for every log the store counts
        /// under the key; both cache hits and completed lookups use it.
        /// </summary>
        private void UpdateQueryStore(QueryStore<T> queryStore, Counter<T> counter, string key, object result)
        {
            queryStore.Update(key, result);
            // IncrementSucces for all logs queried with key. Multiple logs might have share the same key
            var logCount = queryStore.CountByKey(key);
            m_log.DebugFormat("{0}: IncrementSuccess: key({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, key, logCount.ToString());

            for (int cnt = 0; cnt < logCount; ++cnt)
            {
                m_log.DebugFormat("{0}: IncrementSuccess: cnt({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, cnt.ToString(), logCount.ToString());
                counter.IncrementSuccess();
            }
        }

        private bool isIPV6( IPAddress address)
        {
            bool ret = false;
            if (address == null)
            {
                ret = false;
            }
            else
            {

                ret = (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
            }
            return ret;
        }
    /// <summary>
    /// Returns the host of the log's QueryURL, or null when the URL is null, blank or not an
    /// absolute URI.
    /// </summary>
    private string _getDomainName( T log)
    {
        if (null == log.QueryURL || log.QueryURL.Trim() == string.Empty)
        {
            m_log.DebugFormat("[DDM]URL is empty, stop to query Whois. Log ID:{0}", log.SID);
            return null;
        }
        try
        {
            var uri = new Uri(log.QueryURL);
            return uri.Host;
        }
        catch (Exception)
        {
            m_log.DebugFormat("Failed to parse URL Host({0}), Log ID:{1}", log.QueryURL, log.SID.ToString());
        }

        return null;
    }
    #region callback function
    /// <summary>
    /// Runs when a lookup started by InternalQuery finishes; any exception is logged and not
    /// rethrown.
    /// </summary>
    private void QueryDomainsCompleted(object sender, AlmeZo.MileTia.Whois.NET.WhoIsResultEventArgs e)
    {
        string domainName = string.Empty;
        try 
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            var context = (object[])e.Context;

            Counter<T> counter = (Counter<T>)context[0];
            domainName = (string)context[1];
            QueryStore<T> queryStore = (QueryStore<T>)context[2];
            if (e.Success)
            {
                // Only successful responses are cached, so a failed host is looked up again in the
                // next batch.
                m_domainCache.Set(domainName, e.WhoIsResp, m_ttl);
                m_log.DebugFormat("{0}: IncrementSuccess for WhoIs Domain DirectQuery: domain({1})", MethodBase.GetCurrentMethod().Name, domainName);

                UpdateQueryStore(queryStore, counter, domainName, e.WhoIsResp);
            }
            else
            {
                // Every log waiting on this host counts as a failure, and nothing is cached.
                var logCount = queryStore.CountByKey(domainName);
                m_log.DebugFormat("{0}: IncrementFailure: domain({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, domainName, logCount.ToString());

                for (int cnt = 0; cnt < logCount; ++cnt)
                {
                    m_log.DebugFormat("{0}: IncrementFailure: cnt({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, cnt.ToString(), logCount.ToString());

                    counter.IncrementFailure();
                }
            }
        }
        catch (Exception m)
        {
            m_log.ErrorFormat("{0}: Failed to update domain Result. Domain({1}), Error Msg:{2}", MethodBase.GetCurrentMethod().Name, domainName, m.Message);
        }
    }

    #endregion

    public virtual void dispose()
    {
        m_log.DebugFormat("{0}: dispose WhoIS query", MethodBase.GetCurrentMethod().Name);
        m_domainQueryStore.Freezed = true;
        m_log.DebugFormat("{0}: dispose WhoIS query done", MethodBase.GetCurrentMethod().Name);
    }

    #region Consolidated queries for Domain and NS

    /// <summary>
    /// Creates a new WhoisClient per lookup and subscribes QueryDomainsCompleted before starting
    /// it; when whoisDomain is false no lookup starts, and errors raised while starting are logged.
    /// </summary>
    private void InternalQuery(string data, object context, bool whoisDomain)
    {
        try
        {
            m_log.DebugFormat("{0}: query data({1})", Helper.GetMethodName(MethodBase.GetCurrentMethod().Name), data);
            AlmeZo.MileTia.Whois.NET.WhoisClient whoisClient = new AlmeZo.MileTia.Whois.NET.WhoisClient();
            if (whoisDomain)
            {
                whoisClient.WhoIsResult += new AlmeZo.MileTia.Whois.NET.WhoIsResultEventHandler(QueryDomainsCompleted);
                whoisClient.QueryAsync(data, context);
            }
        }
        catch (Exception e)
        {
            m_log.ErrorFormat("{0}: failed to query data({1}). Error: ({2})", Helper.GetMethodName(MethodBase.GetCurrentMethod().Name), data, e.Message);
        }
    }
    #endregion

}
}
