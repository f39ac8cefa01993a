/*
 * Handles QueryStore's UpdateResult for reverse-DNS results. A null or empty result leaves every
 * log unchanged and only logs each SID. Otherwise every log in the group receives the comma-joined
 * domain list as its ReverseDNS.
 */
using System.Collections.Generic;
using System.Reflection;
using log4net;
namespace AlmeZo.MileTia.RestfulServiceUtility
{
	internal class rDNSUpdater<T>
	where T:TaggableLog
    {
		private static readonly ILog m_log = LogManager.GetLogger(typeof(rDNSUpdater<T>));
		public void Update_rDNS(QueryStore<T> sender, List<T> logs, object result)
		{
			string reverseDNS = (string)result;
			if(reverseDNS == null || reverseDNS == string.Empty)
			{
				foreach(T log in logs)
				{
					m_log.DebugFormat( "{0} No result for SID({1})",MethodBase.GetCurrentMethod().Name, log.SID.ToString());
				}
				return;
			}
			foreach(T log in logs)
			{
				log.ReverseDNS = reverseDNS;
				m_log.DebugFormat( "{0} rDNS for SID({1}), domains({2})",MethodBase.GetCurrentMethod().Name, log.SID.ToString(),reverseDNS);
			}
		}
    }
}
