/*
 * Rates the external IPv4 address of each log by a DNS lookup against a zone, caching each answer.
 * query gives rating 0 to logs with no usable IPv4 or an intranet address. It groups the remaining
 * logs by IP in a fresh query store. Each distinct IP is then answered from the cache or by a
 * thread-pool item that starts an asynchronous lookup. The lookup callback turns the returned
 * addresses into rating 2 or 1, caches it and updates the store, whose UpdateResult event lets
 * ERSUpdater copy the rating into every log under that IP. Skipped logs increment the batch
 * counter directly; stored logs are counted in bulk, once per log stored under the answered IP.
 */
using System;
using System.Collections.Generic;
using System.Net;
using log4net;
using System.Reflection;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class ERSService<T> : IService<T> where T : TaggableLog
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(ERSService<T>));

        /// <summary>
        /// Can be replaced at runtime through SetERS_AC_Code; being static, the change applies to
        /// every ERSService&lt;T&gt; of the same T and to lookup names built after it.
        /// </summary>
        private static string DEFAULT_ERS_AC_CODE = "ERS_ACTIVATION_CODE_PLACEHOLDER";
        private static string DEFAULT_ERS_STANDARD_SERVER = "r.ers.almezo.com.";

        private QueryStore<T> m_queryStore;
        private MemoryCache m_ersCache;
        /// <summary>
        /// Zero unless the (cacheSize, ttlInMins) constructor sets it; it is passed with every
        /// cache write.
        /// </summary>
        private TimeSpan m_ttl = TimeSpan.Zero;
        public static void SetERS_AC_Code(string key)
        {
            ERSService<T>.DEFAULT_ERS_AC_CODE = key;
        }

        /// <summary>
        /// An answer counts as bad when any returned address equals one of these strings exactly.
        /// </summary>
        private static string[] KnownBad = new string[] { "127.1.0.1", "127.30.0.1", "127.1.0.2", "127.1.0.3", "127.0.0.32" };

        private static string GetERSQuery(string ip)
        {
            List<string> octetsReversed = new List<string>(ip.Split(new char[] { '.' }));
            octetsReversed.Reverse();
            return string.Format("{0}.{1}.{2}", string.Join(".", octetsReversed.ToArray()), DEFAULT_ERS_AC_CODE, DEFAULT_ERS_STANDARD_SERVER);
        }

        /// <summary>
        /// Compares every returned address with every listed one as text; an empty answer array is
        /// not bad.
        /// </summary>
        private static bool IsBad(IPAddress[] ips)
        {
            foreach (IPAddress address in ips)
            {
                foreach (string bad in ERSService<T>.KnownBad)
                {
                    if (address.ToString() == bad) return true;
                }
            }
            return false;
        }

        public ERSService()
        {
            m_ersCache = new MemoryCache("ERS");
        }

        public ERSService(int cacheSize)
        {
            m_ersCache = new MemoryCache("ERS", cacheSize);
        }

        public ERSService(int cacheSize , int ttlInMins )
        {
            m_ersCache = new MemoryCache("ERS", cacheSize);
            m_ttl = TimeSpan.FromMinutes(ttlInMins);
        }

        /// <summary>
        /// Runs on the thread pool and only starts the async DNS lookup. The context array is
        /// passed on as the callback state, so its layout must stay [counter, ip, store].
        /// </summary>
        private void ERSThreadPoolCallback(Object context)
        {
            Object[] context_vars = (Object[])context;
            Counter<T> counter = (Counter<T>)context_vars[0];
            string ip = (string)context_vars[1];
            ERSDns.BeginGetHostEntry(GetERSQuery(ip), new AsyncCallback(GetHostEntryCallback), context);
        }

        public virtual void dispose()
        {
            m_log.DebugFormat("{0}: dispose ERS query", MethodBase.GetCurrentMethod().Name);
            // Freezes only the store of the batch started last; stores of earlier batches are not
            // touched.
            m_queryStore.Freezed = true;
            m_log.DebugFormat("{0}: dispose ERS query done", MethodBase.GetCurrentMethod().Name);
        }

        public virtual void query(List<T> logs, ServiceCallback<T> callback)
        {
            // Each call replaces the store; results from the previous batch that are still in
            // flight keep updating the store of their own batch.
            m_queryStore = new QueryStore<T>();
            ERSUpdater<T> updater = new ERSUpdater<T>();
            // The updater is subscribed per store, so each batch's answers reach only that batch's
            // logs.
            m_queryStore.UpdateResult += updater.UpdateERS;
            Counter<T> counter = new Counter<T>(logs.Count, callback,"ERSService");

            foreach (T log in logs)
            {
                IPAddress address;
                bool isIPAddress = IPAddress.TryParse(log.QueryExternalIP, out address);
                // The checks run in order, so the null and parse tests keep isIPV6 and
                // IsOnIntranet from seeing a missing address.
                if (log.QueryExternalIP == null || log.QueryExternalIP.Trim() == String.Empty
                    || isIPAddress == false || this.isIPV6(address)  // ERS is queried for IPv4 only
                    || IPAddressMask.IsOnIntranet(address)) // On Internal, return no bad
                {
						m_log.DebugFormat("ERS service. {0}: No need to query for IP ({1})",
											Helper.GetMethodName(MethodBase.GetCurrentMethod().Name), log.QueryExternalIP);
                        // Rating 0 marks an address that was not looked up, as distinct from the 1
                        // and 2 given by DNS answers.
                        log.IPRating = 0;
                        counter.IncrementSuccess();
                        continue;
                }

				// Logs that share an IP go under one key, so each distinct address is looked up at
				// most once per batch.
				m_queryStore.Add(log.QueryExternalIP, log);
			}

            foreach (string queryKey in m_queryStore.Keys)
            {
                // Query cache
                Object result = m_ersCache.Get(queryKey);
                // A cached rating settles every log under this IP at once, without touching DNS.
                if (result != null)
                {
                    m_log.DebugFormat("{0}: IncrementSuccess for ERS from Cache: IP({1})", MethodBase.GetCurrentMethod().Name, queryKey);
                    UpdateQueryStore(m_queryStore, counter, queryKey, result);
                    continue;
                }

                // Query DNS
                m_log.DebugFormat("{0}: query ERS: IP({1})", MethodBase.GetCurrentMethod().Name, queryKey);

                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ERSThreadPoolCallback),
                            new Object[] { counter, queryKey, m_queryStore });
            }
        }

        /// <summary>
        /// Pushes one result to all logs under the key through the store, then adds one success per
        /// such log; for example, three logs with the same IP give three increments.
        /// </summary>
        private void UpdateQueryStore(QueryStore<T> queryStore, Counter<T> counter, string ip, Object result)
        {
            // Update query store
            queryStore.Update(ip, result);

            int logCount = queryStore.CountByKey(ip);
            m_log.DebugFormat("{0}: IncrementSuccess for ERS: ip({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, ip, logCount.ToString());

            // Update the result of the query to counter
            for (int i = 0; i < logCount; i++)
            {
                m_log.DebugFormat("{0}: IncrementSuccess for ERS: cnt({1}), logCount({2})",
                    MethodBase.GetCurrentMethod().Name, i.ToString(), logCount.ToString());

                counter.IncrementSuccess();
            }
        }

        /// <summary>
        /// Completes the lookup started in ERSThreadPoolCallback. Any exception from ending the
        /// lookup adds one failure per log under the IP and leaves the IP uncached, so a later
        /// batch looks it up again.
        /// </summary>
        private void GetHostEntryCallback(IAsyncResult ar)
        {
            Object[] state = (Object[])ar.AsyncState;
            Counter<T> counter = (Counter<T>)state[0];
            string ip = (string)state[1];
            QueryStore<T> queryStore = (QueryStore<T>)state[2];

            try
            {
                IPAddress[] result = ERSDns.EndGetHostEntry(ar).AddressList;
                m_log.DebugFormat("{0}: IsBad({1})",MethodBase.GetCurrentMethod().Name, IsBad(result));
                // The rating is 2 when any answer address is on the known-bad list and 1
                // otherwise; the same value goes to the cache and to the store.
                int ipRating = IsBad(result) ? 2 : 1;
                // Update Cache
                m_ersCache.Set(ip, ipRating, m_ttl);

                m_log.DebugFormat("{0}: IncrementSuccess for ERS DirectQuery: IP({1})", MethodBase.GetCurrentMethod().Name, ip);
                UpdateQueryStore(queryStore, counter, ip, ipRating);
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Failed to Dns.EndGetHostEntry: ({1})", MethodBase.GetCurrentMethod().Name, ex.Message);
                int logCount = queryStore.CountByKey(ip);
                m_log.DebugFormat("{0}: IncrementFailure for ERS: IP({1}), logCount({2})", MethodBase.GetCurrentMethod().Name, ip, logCount.ToString());

                // Update the exception of the query to counter
                for (int i = 0; i < logCount; i++)
                {
                    m_log.DebugFormat("{0}: IncrementFailure for ERS: cnt({1}), logCount({2})",
                        MethodBase.GetCurrentMethod().Name, i.ToString(), logCount.ToString());

                    counter.IncrementFailure();
                }
            }
        }

		/// <summary>
		/// Check if the type ip address is IPV6
		/// IPV6:AddressFamily is InterNetworkV6
		/// IPV4:AddressFamily is InterNetwork
		/// </summary>
		/// <param name="address"></param>
		/// <returns></returns>
		private bool isIPV6(IPAddress address)
		{
			bool flag = false;
			if(address==null)
				flag = false;
			else
			{
				flag = (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
			}

			return flag;
		}
    }
}
