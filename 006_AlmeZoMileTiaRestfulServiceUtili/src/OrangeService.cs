/*
 * Looks up each log's internal IP against a web service and hands the returned JSON data to an
 * OrangeUpdater through the store's UpdateResult event, reporting completion through a Counter.
 * query groups logs by IP in a fresh QueryStore. It answers each distinct IP from the MemoryCache
 * when it can, and otherwise starts one asynchronous OrangeWebClient request carrying a { counter,
 * ip, store } context. QueryOrangeCompleted then caches the parsed data and counts one success per
 * log of that IP, or one failure per log on error. dispose freezes the store so late responses no
 * longer change logs, and it cancels the open clients.
 */
using System;
using System.Net;
using log4net;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;
namespace AlmeZo.MileTia.RestfulServiceUtility
{
	public class OrangeService<T>:IService<T>
		where T:TaggableLog
    {
		/// <summary>
		/// Stays zero unless the third constructor is used. MemoryCache treats a zero TTL as never
		/// expiring, so by default cached lookups are kept until evicted by size.
		/// </summary>
		private TimeSpan m_ttl = TimeSpan.Zero;
		public OrangeService ():base(){
			m_orangeCache = new MemoryCache ("ORange");
		}
		public OrangeService (int cacheSize):base(){
			m_orangeCache = new MemoryCache ("ORange",cacheSize);
		}
		public OrangeService (int cacheSize, int ttlInMins):base(){
			m_orangeCache = new MemoryCache ("ORange",cacheSize);
			m_ttl = TimeSpan.FromMinutes(ttlInMins);
		}
        private static readonly ILog m_log = LogManager.GetLogger(typeof(OrangeService<T>));
        private List<OrangeWebClient> m_conns = null;
        private QueryStore<T> m_queryStore;
        private MemoryCache m_orangeCache = null;

        public virtual void dispose()
        {
            m_log.DebugFormat("{0}: dispose OrangeService query", MethodBase.GetCurrentMethod().Name);
            // The store is frozen before the clients are cancelled, so any response completing
            // during cancellation already finds it frozen.
            m_queryStore.Freezed = true;// prevent further update for query result
            try
            {
                foreach (OrangeWebClient conn in m_conns)
                {
                    if (conn != null)
                    {
                        conn.CancelAsync();
                        conn.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Failed to dispose OrangeService. Ex({1})", MethodBase.GetCurrentMethod().Name, e.Message);
            }
            m_log.DebugFormat("{0}: dispose OrangeService query done", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Starts one asynchronous request. The context is { Counter&lt;T&gt;, ip, store } and comes back
        /// as UserState in QueryOrangeCompleted. If starting throws, one failure per log of the ip is recorded on
        /// context[0] and null is returned, so the caller keeps no client.
        /// </summary>
        private OrangeWebClient InternalQuery(string data, object context)
        {
            // query
            OrangeWebClient conn = null;
            try
            {
                m_log.DebugFormat("{0}: query data({1})", MethodBase.GetCurrentMethod().Name, data);
                conn = new OrangeWebClient();
                conn.DownloadStringCompleted += new DownloadStringCompletedEventHandler(QueryOrangeCompleted);
                conn.query(data, context);
            }
            catch (Exception e)
            {

                m_log.ErrorFormat("{0}: failed to query data({1}). Error: ({2})", MethodBase.GetCurrentMethod().Name, data, e.Message);
                try
                {
                    object[] contextList = (object[])context;
                    for (int cnt = m_queryStore.CountByKey((string)contextList[1]); cnt > 0; --cnt)
                        ((Counter<T>)(contextList[0])).IncrementFailure();
                    if (conn != null)
                    {
                        conn.Dispose();
                        conn = null;
                    }
                }
                catch (Exception)
                {
                    m_log.ErrorFormat("{0}: failed to IncrementFailure. Error: ({1})", MethodBase.GetCurrentMethod().Name, e.Message);
                }
            }
            return conn;
        }

        /// <summary>
        /// Update runs before counting. The store's handler therefore applies the result to the
        /// logs before the counter can reach its threshold and fire the callback. The loop then
        /// adds one success per log under the IP.
        /// </summary>
        private void UpdateQueryStore(QueryStore<T> queryStore, Counter<T> counter, string ip, object result)
        {
            queryStore.Update(ip, result);
            int logCount = queryStore.CountByKey(ip);
            m_log.DebugFormat("{0}: IncrementSuccess for Orange: ip({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, ip, logCount.ToString());
            for (int cnt = 0; cnt < logCount; ++cnt)
            {
                m_log.DebugFormat("{0}: IncrementSuccess for Orange: cnt({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, cnt.ToString(), logCount.ToString());
                counter.IncrementSuccess();
            }
        }
        /// <summary>
        /// Raised once per request. UserState is the { counter, ip, store } array built in query.
        /// </summary>
        private void QueryOrangeCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            m_log.DebugFormat("{0}", MethodBase.GetCurrentMethod().Name);
            // A transport error and a cancellation both take this path, which adds one failure per
            // log of the IP taken from the UserState context.
            if ((e.Error != null) || (e.Cancelled == true))
            {
                m_log.ErrorFormat("{0}: failed to query Orange service. Error: ({1})", MethodBase.GetCurrentMethod().Name, e.Error.Message);
                Counter<T> fail_counter = null;
                try
                {
                    object[] objs = (object[])e.UserState;
                    fail_counter = (Counter<T>)(objs[0]);
                    string ip = (string)objs[1];
                    QueryStore<T> queryStore = (QueryStore<T>)objs[2];
                    int logCount = queryStore.CountByKey(ip);
                    for (int cnt = 0; cnt < logCount; ++cnt)
                    {
                        fail_counter.IncrementFailure();
                    }
                    return;

                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("{0}: failed to increase Failure counter. Error: ({1})", MethodBase.GetCurrentMethod().Name, ex.Message);
                }
            }
            else
            {
                object[] objs = (object[])e.UserState;
                Counter<T> counter = (Counter<T>)(objs[0]);
                string ip = (string)objs[1];
                QueryStore<T> queryStore = (QueryStore<T>)objs[2];
                try
                {
                    string result = e.Result;
                    m_log.DebugFormat("{0}: query: ({1}), result({2})", MethodBase.GetCurrentMethod().Name, ip, result);
                    //parse result
                    JObject j = JObject.Parse(result);
                    // Only the "data" member is kept. If that member is present but is not a JSON
                    // object (an array, for example), the cast throws and the catch below counts
                    // failures.
                    j = (JObject)(j["data"]);
                    // Cached under the IP with m_ttl, so later query calls can skip the request
                    // for this IP.
                    m_orangeCache.Set(ip, j, m_ttl);
                    m_log.DebugFormat("{0}: IncrementSuccess for Orange DirectQuery: IP({1})", MethodBase.GetCurrentMethod().Name, ip);
                    UpdateQueryStore(queryStore, counter, ip, j);
                    return;
                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("{0}: failed to parse query result. Error: ({1})", MethodBase.GetCurrentMethod().Name, ex.Message);
                    // Counts down from the per-IP log count, which gives the same
                    // one-failure-per-log total as the error branch.
                    for (int cnt = queryStore.CountByKey(ip); cnt > 0; --cnt)
                        counter.IncrementFailure();
                    return;
                }
            }
        }
        public virtual void query(List<T> logs, ServiceCallback<T> callback)
        {

            // Both are recreated on each call, so dispose acts only on the clients and store of
            // the most recent query.
            m_conns = new List<OrangeWebClient>();
            m_queryStore = new QueryStore<T>();

            OrangeUpdater<T> updater = new OrangeUpdater<T>();
            m_queryStore.UpdateResult += updater.QueryStoreUpdateResult;

            // The threshold is the total log count, so the callback fires only after one increment
            // per log, whether that log was skipped, served from cache or answered by a request.
            // For example, with five logs where two have blank IPs and three share one intranet
            // IP, there are two immediate successes and one request, and its three successes bring
            // the count to 5.
            Counter<T> counter = new Counter<T>(logs.Count, callback, "Orange");

            foreach (T log in logs)
            {
                IPAddress address;
                bool parseResult = IPAddress.TryParse(log.QueryInternalIP, out address);
                // isIPV6 and IsOnIntranet are reached only after TryParse has succeeded. Logs
                // whose internal IP is missing, blank, unparseable, IPv6 or off the intranet are
                // not looked up, and each counts as a success at once.
                if (
                    (log.QueryInternalIP == null) ||
                    (log.QueryInternalIP.Trim() == string.Empty) ||
                    (parseResult == false) ||
                    (isIPV6(address) == true) ||
                    (IPAddressMask.IsOnIntranet(address) == false)
                    )
                {
                    m_log.DebugFormat("OrangeService.{0}: No need to query for IP({1})", MethodBase.GetCurrentMethod().Name, log.QueryInternalIP);
                    counter.IncrementSuccess();
                    continue;
                }
                // Logs that share an IP go into one list, so each distinct IP is requested only
                // once.
                m_queryStore.Add(log.QueryInternalIP, log);
            }

            foreach (string ip in m_queryStore.Keys)
            {
                // A cached value is used without any request. A null from the cache (absent or
                // expired) leads to a new request.
                object cacheObj = m_orangeCache.Get(ip);
                if (cacheObj != null)
                {
                    m_log.DebugFormat("{0}: IncrementSuccess for Orange from Cache: IP({1})", MethodBase.GetCurrentMethod().Name, ip);
                    UpdateQueryStore(m_queryStore, counter, ip, cacheObj);
                }
                else
                {
                    m_log.DebugFormat("{0}: query Orange: IP({1})", MethodBase.GetCurrentMethod().Name, ip);
                    // A null client means the start failed and InternalQuery has already counted
                    // its logs as failures. Only live clients are kept for dispose.
                    OrangeWebClient conn = InternalQuery(ip, new object[] { counter, ip, m_queryStore });
                    if (conn != null)
                        m_conns.Add(conn);
                }
            }
        }

        /// <summary>
        /// Returns false for null. In query this is reached only with a parsed address.
        /// </summary>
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
