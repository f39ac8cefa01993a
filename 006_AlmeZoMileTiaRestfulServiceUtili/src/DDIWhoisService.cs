/*
 * Runs whois domain and IP lookups for DDI logs on a worker thread and sets each log's URLRating
 * from the domain's age and the log's URL detection type. doQuery calls queryDomain, then queryIP,
 * merges the IP counts into the domain result and rates the logs, all inside one try block, so a
 * failure at any step skips the steps after it. callback.done always runs and receives the domain
 * result, or null if queryDomain threw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDIWhoisService : WhoisService<DDILog>
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DDIWhoisService));

        private List<DDILog> list;
        private ServiceCallback<DDILog> callback;

        public override void query(List<DDILog> list, ServiceCallback<DDILog> callback)
        {
            init(list, callback);
            System.Threading.Thread worker = new System.Threading.Thread(new System.Threading.ThreadStart(doQuery));
            worker.Start();
        }

        private void init(List<DDILog> list, ServiceCallback<DDILog> callback)
        {
            this.list = list;
            this.callback = callback;
        }

        protected void doQuery()
        {
            QueryResult qr = null;
            QueryResult queryIPResult = null;
            try
            {
                List<WhoisURLWrapper> urlResultList = new List<WhoisURLWrapper>();
                List<WhoisIPWrapper> ipResultList = new List<WhoisIPWrapper>();

                qr = this.queryDomain(list, urlResultList);
                queryIPResult = this.queryIP(list, ipResultList);

                qr.merge(queryIPResult); //merge results
                // Rating runs after the lookups because it reads urlResultList by position, with
                // entry i belonging to log i.
                this.rating(urlResultList, ipResultList);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[DDM]Rating URL fail. Message:{0}", e.Message);
            }

            this.callback.done(qr);
        }

        protected void rating(List<WhoisURLWrapper> urlList, List<WhoisIPWrapper> ipList)
        {
            m_log.InfoFormat("[DDM]Start to rating URL. Log count:{0}", this.list.Count);
            for (int i = 0; i < this.list.Count; i++)
            {
                DDILog log = this.list[i];
                m_log.DebugFormat("[DDM]Rating log ID:{0}", log.SID);

                // A log with no URL result at its index keeps its existing URLRating; only a debug
                // message is written for it.
                if (urlList != null && urlList.Count > i)
                {
                    WhoisURLWrapper urlInfo = urlList[i];
                    this.rateURL(log, urlInfo);
                }
                else
                {
                    m_log.DebugFormat("[DDM]log ID:{0} has no result", log.SID);
                }
            }
            m_log.InfoFormat("[DDM]End to rating URL");
        }

        /// <summary>
        /// Averages an age score and a detection-type score, each from 0 to 10, and rounds with
        /// Math.Round's default round-half-to-even rule. For example, a domain created 5 days ago
        /// with Malware gives (10+7)/2 = 8.5, which rounds to 8. Sixty days with Reputation gives
        /// (4+4)/2 = 4. A null result with Suspicious gives (0+10)/2 = 5.
        /// </summary>
        private void rateURL(DDILog log, WhoisURLWrapper urlInfo)
        {
            int age = 0;

            if (urlInfo == null)
            {
                age = 0;
            }
            else
            {
                string createDateStr = urlInfo.CreateDate;
                try
                {
                    // DateTime.Parse follows the current culture. A null or unparsable string is
                    // caught below and leaves age at 0.
                    DateTime createDateTime = DateTime.Parse(createDateStr);
                    DateTime now = DateTime.Now;
                    // The day count is truncated, so 7.9 days counts as 7 and scores 10. A
                    // creation date in the future gives a negative difference and also scores 10.
                    int diffDays = (int)(now - createDateTime).TotalDays;

                    if (diffDays <= 7) //one week
                    {
                        age = 10;
                    }
                    else if (diffDays <= 30)//one month
                    {
                        age = 7;
                    }
                    else if (diffDays <= 90)//3 months
                    {
                        age = 4;
                    }
                    else if (diffDays <= 360) //1 year
                    {
                        age = 1;
                    }
                    else
                    {
                        age = 0;
                    }
                }
                catch (Exception)
                {
                    m_log.InfoFormat("[DDM]Rating URL fail. The format of the date string is invalid. Date string:{0}", createDateStr);
                }
            }

            int urlDetType = 0;
            // C2 and any value not listed add nothing to the score.
            switch (log.URLDetectionType)
            {
                case DDILog.DetectionType.C2:
                    urlDetType = 0;
                    break;
                case DDILog.DetectionType.Malware:
                    urlDetType = 7;
                    break;
                case DDILog.DetectionType.Reputation:
                    urlDetType = 4;
                    break;
                case DDILog.DetectionType.Suspicious:
                    urlDetType = 10;
                    break;
                case DDILog.DetectionType.Known_Good:
                    urlDetType = 1;
                    break;
                default:
                    urlDetType = 0;
                    break;
            }

            log.URLRating = (int)Math.Round(((double)age + urlDetType) / 2);
        }
    }
}
