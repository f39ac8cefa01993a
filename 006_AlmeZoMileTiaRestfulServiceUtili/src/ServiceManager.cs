/*
 * Runs every registered service over the same logs, waits for their completion reports, then rates
 * the logs and merges the reports into one QueryResult. addService registers services with IDs 0,
 * 1, 2 in order. query clears earlier reports and gives each service a ServiceCallback carrying
 * its ID. It then polls once a second until every ID has reported through serviceDone or the
 * tagging period runs out, in which case every service is disposed. Subclasses supply rating, and
 * GetServiceSettings can turn a settings string into cache sizes and TTLs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using System.Text.RegularExpressions;
namespace AlmeZo.MileTia.RestfulServiceUtility
{
	public abstract class ServiceManager<T>
		where T:TaggableLog
	{
		public abstract void rating(List<T> logs);

		private int sleepInMiliSecond = 1000;
		private int m_maxTaggingPeriodInMins = 2;
		internal static readonly string WhoIs="whois";
		internal static readonly string rDNS="rdns";
		internal static readonly string ERS="ers";
		internal static readonly string Orange="orange";
		private Dictionary<int,IService<T>> serviceDictionary = new Dictionary<int, IService<T>>();
		private Dictionary<int,QueryResult> serviceResult = new Dictionary<int, QueryResult>();
		private readonly object serviceResultLock = new object();
		private static readonly ILog m_log = LogManager.GetLogger(typeof(ServiceManager<T>));
		protected ServiceManager (int maxTaggingPeriodInMins)
		{
			this.m_maxTaggingPeriodInMins  = maxTaggingPeriodInMins;
		}

		protected void addService (IService<T> service)
		{
			m_log.InfoFormat( "[DDM]Add service: {0}",service.ToString());
			// The key is the current count, so IDs run 0, 1, 2 in registration order, and a full
			// set of reports makes serviceResult.Count equal the service count.
			serviceDictionary.Add (serviceDictionary.Count, service);
		}


		public void serviceDone (int serviceID, QueryResult result)
		{
			lock (serviceResultLock) {
				serviceResult.Add (serviceID, result);
			}
		}

		private void reset()
		{
			lock (serviceResultLock) {
				serviceResult.Clear ();
			}
		}

		public QueryResult query (List<T> logs)
		{
			reset();
			//prepare to query
			foreach (KeyValuePair<int, IService<T>> kp in this.serviceDictionary) {
				int serviceID = kp.Key;
				IService<T> service = kp.Value;
				ServiceCallback<T> cb = new ServiceCallback<T> (serviceID,this,service);
				service.query (logs, cb);
			}
			
			DateTime tw1 = DateTime.Now;
			// Stops as soon as the number of reports equals the number of services. With no
			// services registered, the loop is skipped.
			while(serviceResult.Count < this.serviceDictionary.Count)
			{
				Thread.Sleep(sleepInMiliSecond);
				TimeSpan delta = DateTime.Now - tw1;
				// With the default of 2 minutes and a 1000 ms sleep, the wait gives up after
				// roughly 120 passes. The services are then disposed, which in the services here
				// freezes their stores, and rating runs on whatever has been applied so far.
				if(m_maxTaggingPeriodInMins <= Math.Abs(delta.TotalMinutes))
				{

                    foreach (KeyValuePair<int, IService<T>> kp in this.serviceDictionary)
                    {
                        kp.Value.dispose();
                    }

                    break;
				}
			}	
            rating(logs);
			// Only services that reported are merged, so after a timeout the missing ones
			// contribute nothing.
			return generateResult ();
		}

		protected Dictionary<int,IService<T>> ServiceDictionary {
			get {
				return serviceDictionary;
			}
			set {
				serviceDictionary = value;
			}
		}

		protected Dictionary<int,QueryResult> ServiceResult {
			get {
				return serviceResult;
			}
			set {
				serviceResult = value;
			}
		}

		private QueryResult generateResult()
		{
			QueryResult final_result = new QueryResult();
			lock (serviceResultLock) {
				foreach (KeyValuePair<int, QueryResult> kp in this.serviceResult) {
					QueryResult result = kp.Value;
					final_result.merge(result);
				}
			}
			return final_result;
		}

		protected Dictionary<string, int[]> GetServiceSettings(string config)
		{
			Dictionary<string, int[]> keyValuePairs = new Dictionary<string, int[]>();
			//set default parameters
			keyValuePairs[WhoIs] = new int[] { 1000,1440};
			keyValuePairs[Orange] = new int[] {1000,60};
			keyValuePairs[ERS] = new int[] {1000,5};
			keyValuePairs[rDNS] = new int[] { 1000, 1440 };
            try
            {
                // Matches a service name followed by optional colon groups of c<digits> and
                // t<digits>, ignoring case. For example, "whois:c500t30,orange:t10" sets whois to
                // {500, 30} and orange to {1000, 10}, and leaves ers and rdns at their defaults.
                foreach (Match m in Regex.Matches(config, "(?<service>((" + WhoIs + "|" + Orange + "|" + ERS + "|" + rDNS + ")))(\\:((c(?<cache>(\\d+)))|(t(?<ttl>(\\d+))))+)*\\,?", RegexOptions.IgnoreCase))
                {
                    try
                    {
                        string service = m.Groups["service"].Value;
                        if (!keyValuePairs.ContainsKey(service.ToLower()))
                        {
                            m_log.DebugFormat("Invalid Service({0})", service.ToLower());
                            continue;
                        }
                        // A number too large for int makes int.Parse throw. The empty catch below
                        // then skips that match, so the service keeps its earlier values.
                        int cacheSize = m.Groups["cache"].Value == string.Empty ? keyValuePairs[service.ToLower()][0] : int.Parse(m.Groups["cache"].Value);
                        int ttlInMins = m.Groups["ttl"].Value == string.Empty ? keyValuePairs[service.ToLower()][1] : int.Parse(m.Groups["ttl"].Value);
                        keyValuePairs[service.ToLower()] = new int[] { cacheSize, ttlInMins };
                        m_log.DebugFormat("Service({0}), cacheSize({1}), ttlInMins({2})", service.ToLower(), cacheSize.ToString(), ttlInMins.ToString());
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception)
            {
                m_log.DebugFormat("Failed to parse ServiceSettings({0}). Apply default: ({1})", config.ToLower(),"whois:c1000t1440,orange:c1000t60,rdns:c1000t1440");
            }
			return keyValuePairs;
		}

	}
}
