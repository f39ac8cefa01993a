/*
 * Tags logs with a country code and defines the result type that services report.
 * GeoTaggingService looks up all IPs of a batch in one data-provider call and writes each log's
 * Destination from the returned map. It then calls the callback once, synchronously, with a fresh
 * QueryResult. QueryResult carries counts and names, which merge sums across services.
 */
using System.Collections.Generic;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class GeoTaggingService<T> : IService<T> where T : TaggableLog
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(GeoTaggingService<T>));
        WebDetectionViewDataProvider m_dao = null;
        
        public GeoTaggingService(string connStr)
        { 
            m_dao = new WebDetectionViewDataProvider(connStr);
        }

        public virtual void query(List<T> logs, ServiceCallback<T> callback)
        {
            // One call returns the map for the whole batch; an IP missing from the map leaves
            // Destination set to null.
            Dictionary<string, string> ipCountryMap = m_dao.GetIPCountryInfo(logs);
            QueryResult result = new QueryResult();
            int QueryProcessCounter = 0;
            int processed = 0;

            foreach (T log in logs)
            {
                string countryCode = null;
                ipCountryMap.TryGetValue(log.QueryExternalIP, out countryCode);                
                m_log.DebugFormat("Log ID:{0}, IP:{1}, Location:{2}", log.SID, log.QueryExternalIP,countryCode);
                log.Destination = countryCode;
                QueryProcessCounter++;
                processed++;
            }
            // The result passed back keeps its default values: zero counts and a null name and
            // message.
            callback.done(result);
        }

        public virtual void dispose()
        {
        }
    }

    public class QueryResult
    {
        private int returnCode;
        private string message;
        private int processedCount;
        private int processedSuccess;
        private int processedFail;
        private string serviceName;

        /// <summary>
        /// Adds the three counts and joins the service names with a comma; for example,
        /// "ERSService" merged with "DomainTools" gives "ERSService, DomainTools". A null argument
        /// is ignored, and ReturnCode and Message are not merged.
        /// </summary>
        public void merge(QueryResult result)
        {
            if (result != null)
            {
                this.ProcessedCount += result.ProcessedCount;
                this.ProcessedSuccess += result.ProcessedSuccess;
                this.ProcessedFail += result.ProcessedFail;
                this.ServiceName = string.Format("{0}, {1}", this.ServiceName, result.ServiceName);
            }
        }           


        public int ReturnCode
        {
            get { return returnCode; }
            set { returnCode = value; }
        }

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        public int ProcessedCount
        {
            get { return processedCount; }
            set { processedCount = value; }
        }

        public int ProcessedSuccess
        {
            get { return processedSuccess; }
            set { processedSuccess = value; }
        }

        public int ProcessedFail
        {
            get { return processedFail; }
            set { processedFail = value; }
        }

        public string ServiceName
        {
            get { return serviceName; }
            set { serviceName = value; }
        }
    }        
}
